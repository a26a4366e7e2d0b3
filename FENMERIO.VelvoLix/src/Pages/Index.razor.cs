/*
 * Root page at "/" that calls the JavaScript function finishRender once its first render has
 * finished.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.BlazorCore;

namespace FENMERIO.VelvoLix.Pages;

[Route("/")]
public partial class Index : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Later re-renders skip the call, so finishRender runs only once for each instance of the
        // page.
        if (firstRender)
        {
            await JS.InvokeVoidAsync("finishRender");
        }
    }
}
