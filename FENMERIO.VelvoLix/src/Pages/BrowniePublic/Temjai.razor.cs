/*
 * Gates a bot page behind a role and a current access token. After confirming the torsatec-user
 * role, it refreshes the token, copies it into both client singletons, and redirects to login if
 * any token is empty or expired. Otherwise it hands the same refresh routine to the bot component
 * before loading it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.Options;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.BlazorCore;
using FENMERIO.VelvoLix.Core;
using FENMERIO.VelvoLix.Pages.Apps.Components;
using Sentry;

namespace FENMERIO.VelvoLix.Pages.BrowniePublic;

[Route("/brownie/temjai")]
[Route("/temjai")]
public partial class Temjai : BaseBlazorPage
{
    BrownieBot BrownieComponent { get; set; }
    protected override bool RequireSignIn => false;

    protected override async Task OnPageLoaded()
    {
        IsBusy = true;

        // Users without the role get an idle page with no bot and no login redirect.
        bool canAccess = await Util.IsInRole(AuthenticationStateProvider, "torsatec-user");
        if (!canAccess)
        {
            IsBusy = false;
            return;
        }



        // The refresh runs first, so the checks that follow see the values it just wrote.
        if (string.IsNullOrEmpty(await TokenIsRequired())
            || string.IsNullOrEmpty(_AccessToken.Value) 
            || string.IsNullOrEmpty(GCOpenAIPlatform.Instance.UserToken) 
            || string.IsNullOrEmpty(AskMeXGateKeeperClient.Instance.AccessToken)
            ||_AccessToken.Expires < DateTimeOffset.UtcNow)
        {
            SentrySdk.AddBreadcrumb("No Authorization Header");
            // Busy stays set while the browser navigates to login.
            IsBusy = true;
            // Redirect to Login page
            Login();
            return;
        }


        // Subscribing before LoadBot lets any token request made during loading be answered.
        BrownieComponent.TokenIsRequired += TokenIsRequired;
        await BrownieComponent.LoadBot();
        IsBusy = false;
    }

    [Inject] public IOptionsSnapshot<RemoteAuthenticationOptions<ApiAuthorizationProviderOptions>> OptionsSnapshot { get; set; }

    private void Login()
    {
        NavigationManager.NavigateToLogin(OptionsSnapshot.Get(Options.DefaultName).AuthenticationPaths.LogInPath);
    }

    async Task<string> TokenIsRequired()
    {
        // On failure both clients are cleared and an empty string is returned, which sends the
        // page to the login redirect.
        bool success = await RefreshToken(true);
        if (!success)
        {
            GCOpenAIPlatform.Instance.UserToken = null;
            AskMeXGateKeeperClient.Instance.AccessToken = null;
            return string.Empty;
        }



        GCOpenAIPlatform.Instance.UserToken = _AccessToken.Value;
        AskMeXGateKeeperClient.Instance.AccessToken = _AccessToken.Value;
        return _AccessToken.Value;
        
    }
}
