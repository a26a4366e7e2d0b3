/*
 * Visiting /signout starts logout right away during initialization and sends the user to the
 * authentication/logout route, which the /authentication/{action} page matches.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;

namespace FENMERIO.VelvoLix.Pages;

[Route("/signout")]
public class Signout : ComponentBase
{
    [Inject]
    public NavigationManager? Navigation { get; set; }

    protected override void OnInitialized()
    {
        this.Navigation.NavigateToLogout("authentication/logout");
    }
}
