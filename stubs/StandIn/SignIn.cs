// Stands in for the identity provider of the web app: the client configuration endpoint that
// AddApiAuthorization reads, OIDC discovery, a plain user-name form for the code flow with PKCE, token,
// userinfo, end-session and keys. Users and roles come from the settings ("SignIn:Users").
using System.Collections.Concurrent;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

public record UserInfo(string Email, string[] Roles, string[] Workspaces);

public static class Users
{
    /// <summary>A user listed in the settings by name or e-mail; anyone else signs in as name@example.com without roles.</summary>
    public static UserInfo Find(IConfiguration config, string login)
    {
        login = login.Trim().ToLowerInvariant();
        foreach (var u in config.GetSection("SignIn:Users").GetChildren())
        {
            if (u.Key.ToLowerInvariant() == login || u["Email"]?.ToLowerInvariant() == login)
                return new(u["Email"], u.GetSection("Roles").Get<string[]>() ?? [], u.GetSection("Workspaces").Get<string[]>() ?? []);
        }
        return new(login.Contains('@') ? login : login + "@example.com", [], []);
    }

    public static string Email(HttpContext ctx) => ctx.User.Identity.Name;
}

public static class SignIn
{
    public static readonly RsaSecurityKey Key = new(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
    const string Cookie = "standin_signin";
    static readonly TimeSpan TokenLife = TimeSpan.FromHours(1);
    static readonly ConcurrentDictionary<string, string> Sessions = new();
    record Grant(UserInfo User, string RedirectUri, string Challenge, string Nonce, string Scope, DateTimeOffset Expires);
    static readonly ConcurrentDictionary<string, Grant> Codes = new();

    static string NewId() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));

    public static void Map(WebApplication app)
    {
        var config = app.Configuration;
        var authority = config["SignIn:Authority"].TrimEnd('/');
        var clientId = config["SignIn:ClientId"];
        var origin = config["WebApp:Origin"].TrimEnd('/');
        bool IsOwnUri(string uri) => uri != null && uri.StartsWith(origin + "/");

        app.MapGet("/_configuration/{id}", (string id) => id != clientId ? Results.NotFound() : Results.Json(new
        {
            authority,
            client_id = clientId,
            redirect_uri = origin + "/authentication/login-callback",
            post_logout_redirect_uri = origin + "/authentication/logout-callback",
            response_type = "code",
            scope = "openid profile"
        }));

        app.MapGet("/.well-known/openid-configuration", () => Results.Json(new
        {
            issuer = authority,
            authorization_endpoint = authority + "/connect/authorize",
            token_endpoint = authority + "/connect/token",
            userinfo_endpoint = authority + "/connect/userinfo",
            end_session_endpoint = authority + "/connect/endsession",
            jwks_uri = authority + "/.well-known/jwks",
            response_types_supported = new[] { "code" },
            response_modes_supported = new[] { "query" },
            grant_types_supported = new[] { "authorization_code" },
            subject_types_supported = new[] { "public" },
            id_token_signing_alg_values_supported = new[] { "RS256" },
            scopes_supported = new[] { "openid", "profile" },
            claims_supported = new[] { "sub", "name", "email", "role" },
            code_challenge_methods_supported = new[] { "S256" },
            token_endpoint_auth_methods_supported = new[] { "none" }
        }));

        app.MapGet("/.well-known/jwks", () =>
        {
            var p = Key.Rsa.ExportParameters(false);
            return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = Key.KeyId, n = Base64UrlEncoder.Encode(p.Modulus), e = Base64UrlEncoder.Encode(p.Exponent) } } });
        });

        // Answers with a code for the signed-in user, or an error, at the client's redirect_uri.
        IResult Answer(Dictionary<string, string> req, UserInfo user)
        {
            var redirect = req["redirect_uri"];
            var back = new Dictionary<string, string> { ["state"] = req.GetValueOrDefault("state") ?? "" };
            // Only the code flow with an S256 PKCE challenge is accepted; the implicit and hybrid
            // flows of OpenID Connect, or a plain PKCE challenge, get invalid_request.
            if (req.GetValueOrDefault("response_type") != "code" || string.IsNullOrEmpty(req.GetValueOrDefault("code_challenge")) || req.GetValueOrDefault("code_challenge_method") != "S256")
                back["error"] = "invalid_request";
            else if (user == null)
                back["error"] = "login_required";
            else
            {
                var code = NewId();
                Codes[code] = new Grant(user, redirect, req["code_challenge"], req.GetValueOrDefault("nonce"), req.GetValueOrDefault("scope"), DateTimeOffset.UtcNow.AddMinutes(5));
                back["code"] = code;
            }
            var url = QueryHelpers.AddQueryString(redirect, back);
            return Results.Redirect(req.GetValueOrDefault("response_mode") == "fragment" ? redirect + "#" + url[(redirect.Length + 1)..] : url);
        }

        app.MapGet("/connect/authorize", (HttpRequest req) =>
        {
            var q = req.Query.ToDictionary(p => p.Key, p => p.Value.ToString());
            if (q.GetValueOrDefault("client_id") != clientId || !IsOwnUri(q.GetValueOrDefault("redirect_uri")))
                return Results.BadRequest("unknown client_id or redirect_uri");
            if (q.GetValueOrDefault("prompt") == "none")
            {
                var login = req.Cookies[Cookie] is string sid && Sessions.TryGetValue(sid, out var l) ? l : null;
                return Answer(q, login == null ? null : Users.Find(config, login));
            }
            var hidden = string.Concat(q.Where(p => p.Key != "prompt").Select(p => $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(p.Key)}\" value=\"{WebUtility.HtmlEncode(p.Value)}\">"));
            var known = string.Join(", ", config.GetSection("SignIn:Users").GetChildren().Select(u => u.Key));
            return Results.Content($"""
                <!DOCTYPE html>
                <html><head><title>Sign in</title></head>
                <body>
                <h1>Sign in</h1>
                <form method="post" action="/connect/authorize">
                {hidden}
                <label>User name <input name="username" autofocus required></label>
                <button type="submit">Sign in</button>
                </form>
                <p>Known users: {WebUtility.HtmlEncode(known)}. Any other name signs in without roles.</p>
                </body></html>
                """, "text/html");
        });

        app.MapPost("/connect/authorize", async (HttpRequest req, HttpResponse res) =>
        {
            var f = (await req.ReadFormAsync()).ToDictionary(p => p.Key, p => p.Value.ToString());
            if (f.GetValueOrDefault("client_id") != clientId || !IsOwnUri(f.GetValueOrDefault("redirect_uri")))
                return Results.BadRequest("unknown client_id or redirect_uri");
            var login = f.GetValueOrDefault("username")?.Trim();
            if (string.IsNullOrEmpty(login))
                return Results.BadRequest("username is required");
            var sid = NewId();
            Sessions[sid] = login;
            res.Cookies.Append(Cookie, sid, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax, Path = "/" });
            return Answer(f, Users.Find(config, login));
        });

        app.MapPost("/connect/token", async (HttpRequest req) =>
        {
            var f = await req.ReadFormAsync();
            if (f["grant_type"] != "authorization_code")
                return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
            // A code is redeemed without client_id when the form leaves it out, although RFC 6749
            // requires a client that does not authenticate to send it.
            if (!Codes.TryRemove(f["code"].ToString(), out var g) || g.Expires < DateTimeOffset.UtcNow || g.RedirectUri != f["redirect_uri"]
                || (f.ContainsKey("client_id") && f["client_id"] != clientId))
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            var verifier = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString())));
            if (verifier != g.Challenge)
                return Results.Json(new { error = "invalid_grant", error_description = "code_verifier does not match code_challenge" }, statusCode: 400);
            return Results.Json(new
            {
                id_token = Jwt(authority, clientId, g.User, g.Nonce, null),
                access_token = Jwt(authority, clientId, g.User, null, g.Scope),
                token_type = "Bearer",
                expires_in = (int)TokenLife.TotalSeconds,
                scope = g.Scope
            });
        });

        app.MapMethods("/connect/userinfo", new[] { "GET", "POST" }, (ClaimsPrincipal user) => Results.Json(new
        {
            sub = user.FindFirst("sub")?.Value,
            name = user.Identity.Name,
            email = user.Identity.Name,
            role = user.FindAll("role").Count() == 1 ? (object)user.FindFirst("role").Value : user.FindAll("role").Select(c => c.Value).ToArray()
        })).RequireAuthorization();

        app.MapGet("/connect/endsession", (HttpRequest req, HttpResponse res) =>
        {
            if (req.Cookies[Cookie] is string sid)
                Sessions.TryRemove(sid, out _);
            res.Cookies.Delete(Cookie);
            var back = req.Query["post_logout_redirect_uri"].ToString();
            if (!IsOwnUri(back))
                return Results.Content("<!DOCTYPE html><p>Signed out.</p>", "text/html");
            var state = req.Query["state"].ToString();
            return Results.Redirect(state == "" ? back : QueryHelpers.AddQueryString(back, "state", state));
        });
    }

    static string Jwt(string issuer, string audience, UserInfo u, string nonce, string scope)
    {
        var claims = new Dictionary<string, object> { ["sub"] = u.Email, ["name"] = u.Email, ["email"] = u.Email };
        // One role is a plain string: the web app reads an array as one claim whose value is the JSON text.
        if (u.Roles.Length > 0) claims["role"] = u.Roles.Length == 1 ? u.Roles[0] : u.Roles;
        if (nonce != null) claims["nonce"] = nonce;
        if (scope != null) claims["scope"] = scope;
        var now = DateTime.UtcNow;
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Audience = audience,
            Claims = claims,
            IssuedAt = now,
            NotBefore = now,
            Expires = now.Add(TokenLife),
            SigningCredentials = new SigningCredentials(Key, SecurityAlgorithms.RsaSha256)
        });
    }
}
