/*
 * Builds the site header: a logo, a navigation list whose entries depend on authentication state,
 * and fixed markup for a sticky header and a mobile menu. Two nested AuthorizeView components
 * choose the entries. The outer one separates anonymous visitors from signed-in users, and the
 * inner one, shown only to signed-in users, checks for the role. Both need an AuthenticationState
 * cascaded from an ancestor, as AuthorizeView requires. A contact item is appended after the
 * views, so it is listed in every case.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;

namespace FENMERIO.VelvoLix.Components;

/// <summary>
/// Site header whose links depend on sign-in state and then on the torsatec-user role.
/// </summary>
public class CommonMenu : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The header stays open until the final CloseElement, so the sticky header and mobile menu
        // markup end up inside it.
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "main-header");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "header-lower");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "auto-container");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "inner-container d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(8, "<div class=\"logo-box d-flex\"><div class=\"logo\"><a href=\"/\"><img src=\"/brand/gcme_color.svg\" alt title style=\"width: 200px; position: relative; top: -5px\"></a></div></div>\r\n\r\n                ");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "nav-outer d-flex align-items-center");
        builder.OpenElement(11, "nav");
        builder.AddAttribute(12, "class", "main-menu show navbar-expand-md");
        builder.AddMarkupContent(13, "<div class=\"navbar-header\"><button class=\"navbar-toggler\" type=\"button\" data-toggle=\"collapse\" data-target=\"#navbarSupportedContent\" aria-controls=\"navbarSupportedContent\" aria-expanded=\"false\" aria-label=\"Toggle navigation\"><span class=\"icon-bar\"></span>\r\n                                <span class=\"icon-bar\"></span>\r\n                                <span class=\"icon-bar\"></span></button></div>\r\n\r\n                        ");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "navbar-collapse collapse clearfix");
        builder.AddAttribute(16, "id", "navbarSupportedContent");
        builder.OpenElement(17, "ul");
        builder.AddAttribute(18, "class", "navigation clearfix");

        // This view sets no Roles or Policy. Authorized therefore means any authenticated user,
        // and NotAuthorized means an anonymous visitor.
        builder.OpenComponent<AuthorizeView>(19);
        // The AuthenticationState context is ignored. Each fragment writes fixed items into the
        // builder it is handed.
        builder.AddAttribute(20, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => signedOut =>
        {
            signedOut.AddMarkupContent(21, "<li><a href=\"/authentication/login\">Sign-In</a></li>");
        }));
        builder.AddAttribute(22, "Authorized", (RenderFragment<AuthenticationState>)(context => signedIn =>
        {
            signedIn.OpenComponent<AuthorizeView>(23);
            // Roles takes a comma-separated list. With the single role given, only members get the
            // tool links, and other signed-in users get the request-access item.
            signedIn.AddComponentParameter(24, "Roles", "torsatec-user");
            signedIn.AddAttribute(25, "NotAuthorized", (RenderFragment<AuthenticationState>)(roleContext => noRole =>
            {
                noRole.AddMarkupContent(26, "<li><a href=\"https://forms.contoso.example/request-access\" target=\"_blank\">Request Access</a></li>");
            }));
            signedIn.AddAttribute(27, "Authorized", (RenderFragment<AuthenticationState>)(roleContext => withRole =>
            {
                withRole.AddMarkupContent(28, "<li><a href=\"/chatme\">Chat Me</a></li>\r\n                                                ");
                withRole.AddMarkupContent(29, "<li><a href=\"/consultme\">Consult Me</a></li>\r\n                                                ");
                withRole.AddMarkupContent(30, "<li><a href=\"/contentme\">Content Me</a></li>\r\n                                                ");
                withRole.AddMarkupContent(31, "<li><a href=\"/signout\">Sign-out</a></li>");
            }));
            // Fragments write into their own builders, so sequence numbers inside them do not
            // clash with the outer tree. This inner component is closed on that same builder.
            signedIn.CloseComponent();
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(32, "\r\n\r\n                                ");
        // Added after the AuthorizeView but before the list closes, so this item follows whatever
        // entries the views rendered.
        builder.AddMarkupContent(33, "<li><a href=\"mailto:support@contoso.example\">Contact Us</a></li>");
        // These four calls close, in order, the ul, the collapse div, the nav and the nav-outer
        // div.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(34, "\r\n\r\n                \r\n                ");
        // Sits in the inner-container row beside the navigation, after the nav-outer block.
        builder.AddMarkupContent(35, "<div class=\"outer-box d-flex align-items-center\"><div class=\"header-phone\"><div class=\"header-phone_inner\"></div></div>\r\n\r\n                    \r\n                    <div class=\"mobile-nav-toggler\"><span class=\"icon\"><img src=\"images/icons/menu.png\" alt></span></div></div>");
        // Closes inner-container, auto-container and header-lower, leaving only the header open
        // for the blocks below.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(36, "\r\n    \r\n    \r\n    ");
        // The sticky header and mobile menu are fixed markup frames, so their content never
        // changes with sign-in state.
        builder.AddMarkupContent(37, "<div class=\"sticky-header\"><div class=\"auto-container\"><div class=\"d-flex justify-content-between align-items-center\"><div class=\"logo\"><a href=\"/\" title><img src=\"/brand/gcme_color.svg\" alt title style=\"width: 200px\"></a></div>\r\n\r\n                \r\n                <div class=\"right-box\"><nav class=\"main-menu\"></nav>\r\n                    \r\n                    \r\n                    <div class=\"mobile-nav-toggler\"><span class=\"icon\"><img src=\"images/icons/menu.png\" alt></span></div></div></div></div></div>\r\n    \r\n    \r\n    ");
        builder.AddMarkupContent(38, "<div class=\"mobile-menu\"><div class=\"menu-backdrop\"></div>\r\n        <div class=\"close-btn\"><span class=\"icon flaticon-cancel-1\"></span></div>\r\n        <nav class=\"menu-box\"><div class=\"nav-logo\"><a href=\"/\"><img src=\"/image/newtemplate/logo_torsatec.svg\" height=\"50px\" alt title></a></div>\r\n\r\n            <div class=\"menu-outer\"></div></nav></div>");
        builder.CloseElement();
    }
}
