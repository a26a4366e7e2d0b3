/*
 * Gets an access token per user from the sign-in service named in the copied appsettings.json,
 * then loads those settings into the program's static clients. SignIn runs an authorization-code
 * exchange with a PKCE verifier and caches each user's token for the life of the test process.
 * UseClientsAs calls SignIn, then copies the settings and token into GCOpenAIPlatform,
 * AskMeXGateKeeperClient and the default configuration container. These are process-wide
 * singletons, so every test class that calls UseClientsAs joins the StandIn collection.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using FENMERIO.TorsaTec;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FENMERIO.Tests;

/// <summary>
/// Signs in at the stand-in's sign-in pages as the web app does (code flow with PKCE) and points
/// the program's static clients at the stand-ins with the settings of the web app. The stand-ins
/// must run (test.sh starts them).
/// </summary>
public static class StandIn
{
    /// <summary>
    /// Read once per process from the output directory. A missing or malformed file fails the
    /// class's first use.
    /// </summary>
    static readonly JObject Settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));

    /// <summary>
    /// Takes a JSONPath such as "Platform.PlatformUrl"; a path that matches nothing yields null.
    /// </summary>
    public static string Setting(string path) => (string)Settings.SelectToken(path);

    /// <summary>
    /// Access tokens by user name, shared by all tests; it is only read or written under lock
    /// (Tokens).
    /// </summary>
    static readonly Dictionary<string, string> Tokens = new();

    public static async Task<string> SignIn(string user)
    {
        lock (Tokens)
        {
            // Later calls for a user return the cached token without any network call.
            if (Tokens.TryGetValue(user, out var cached)) return cached;
        }
        // Redirects are not followed, so the authorize response stays a readable redirect whose
        // Location carries the code.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var configuration = JObject.Parse(await http.GetStringAsync(Setting("Authentication.ConfigurationEndpoint")));
        // 32 random bytes become 64 hex characters, inside the 43 to 128 characters PKCE allows.
        var verifier = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // S256 challenge: the SHA-256 of the verifier in base64url, meaning Base64 without padding
        // and with + and / replaced by - and _. The 32-byte hash gives 43 characters.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var authority = (string)configuration["authority"];
        var redirect = (string)configuration["redirect_uri"];
        // The user name goes in the same form as the authorize parameters; the fixed state value
        // is not checked afterwards.
        var form = await http.PostAsync(authority + "/connect/authorize", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = user,
            ["client_id"] = (string)configuration["client_id"],
            ["redirect_uri"] = redirect,
            ["response_type"] = "code",
            ["scope"] = (string)configuration["scope"],
            ["state"] = "test",
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256"
        }));
        Assert.Equal(HttpStatusCode.Redirect, form.StatusCode);
        // The code is read from the query string of the redirect target.
        var code = HttpUtility.ParseQueryString(form.Headers.Location.Query)["code"];
        // The redirect URI and client id repeat those of the authorize request, and the verifier
        // must hash to the challenge sent there.
        var token = await http.PostAsync(authority + "/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirect,
            ["client_id"] = (string)configuration["client_id"],
            ["code_verifier"] = verifier
        }));
        // A response without access_token gives null, and that null is cached too.
        var accessToken = (string)JObject.Parse(await token.Content.ReadAsStringAsync())["access_token"];
        lock (Tokens)
        {
            Tokens[user] = accessToken;
        }
        return accessToken;
    }

    /// <summary>
    /// Signs the user in and sets the clients as the web app's Program.cs does.
    /// </summary>
    public static async Task UseClientsAs(string user)
    {
        var token = await SignIn(user);
        // Both clients are single shared instances, so these assignments hold for every later test
        // in the process.
        var platform = GCOpenAIPlatform.Instance;
        platform.PlatformUrl = Setting("Platform.PlatformUrl");
        platform.Company = Setting("Platform.Company");
        platform.ConfigContainer = Setting("ConfigContainer");
        platform.ClientHost = Setting("ClientHost");
        // Set to a callback that does nothing, so requests are left as built.
        platform.ReqiestInitialization = request => { };
        platform.UserToken = token;
        var gateKeeper = AskMeXGateKeeperClient.Instance;
        gateKeeper.BaseAddress = Setting("GateKeeper.BaseAddress");
        gateKeeper.BlobStorageBaseAddress = Setting("GateKeeper.BlobStorageBaseAddress");
        gateKeeper.ConfigContainer = Setting("ConfigContainer");
        gateKeeper.ClientHost = Setting("ClientHost");
        gateKeeper.AccessToken = token;
        FENMERIO.VelvoLix.Core.Configuration.Default.Container = Setting("ConfigContainer");
    }
}

/// <summary>
/// Tests that share the program's static clients run one after another.
/// </summary>
[CollectionDefinition("StandIn", DisableParallelization = true)]
public class StandInCollection
{
}
