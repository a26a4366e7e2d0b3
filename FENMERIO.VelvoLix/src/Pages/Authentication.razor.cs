/*
 * Maps any /authentication/{action} URL to this page and binds the matched segment to Action.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;

namespace FENMERIO.VelvoLix.Pages;

[Route("/authentication/{action}")]
public partial class Authentication : ComponentBase
{
    [Parameter]
    public string? Action { get; set; }
}
