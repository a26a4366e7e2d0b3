using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using FENMERIO.TorsaTec;
using FENMERIO.VelvoLix;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
// HeadOutlet renders page head content after the existing head elements.
builder.RootComponents.Add<HeadOutlet>("head::after");

var settings = builder.Configuration;

// The sign-in provider's OIDC client settings come from its configuration endpoint.
builder.Services.AddApiAuthorization(options =>
    options.ProviderOptions.ConfigurationEndpoint = settings["Authentication:ConfigurationEndpoint"]);
builder.Services.AddAuthorizationCore();
builder.Services.AddBlazoredLocalStorage();

// Streamed answers are read as they arrive, so every request asks the browser to stream.
Action<HttpRequestMessage> enableStreaming = request => request.SetBrowserResponseStreamingEnabled(true);

// Both clients are singletons configured here before the host runs, and pages reach them through
// Instance.
var platform = GCOpenAIPlatform.Instance;
platform.PlatformUrl = settings["Platform:PlatformUrl"];
platform.Company = settings["Platform:Company"];
platform.ConfigContainer = settings["ConfigContainer"];
platform.ClientHost = settings["ClientHost"];
platform.ReqiestInitialization = enableStreaming;

var gateKeeper = AskMeXGateKeeperClient.Instance;
gateKeeper.BaseAddress = settings["GateKeeper:BaseAddress"];
gateKeeper.BlobStorageBaseAddress = settings["GateKeeper:BlobStorageBaseAddress"];
gateKeeper.ConfigContainer = settings["ConfigContainer"];
gateKeeper.ClientHost = settings["ClientHost"];
gateKeeper.RequestInitialization = enableStreaming;

// The same ConfigContainer setting goes to both clients and to the core configuration.
FENMERIO.VelvoLix.Core.Configuration.Default.Container = settings["ConfigContainer"];

await builder.Build().RunAsync();
