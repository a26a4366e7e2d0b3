/*
 * Declares an empty component that has no route, parameters or behavior of its own.
 */
using Microsoft.AspNetCore.Components;

namespace FENMERIO.VelvoLix.Pages;

public class Theme : ComponentBase
{
}
