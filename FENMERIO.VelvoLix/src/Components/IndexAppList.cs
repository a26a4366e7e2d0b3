/*
 * Renders a section with a fixed heading and a grid of app cards built from _apps. The list is
 * fetched once, after the first render, from the URL in Configuration.Default.AppList. Each card
 * shows an image, title, owner, description and '#' tags. Enabled apps get a link to app.Link and
 * disabled ones get an unclickable button. A ribbon marks recently updated apps or, failing that,
 * enabled preview apps.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using FENMERIO.TorsaTec.BlazorCore;
using FENMERIO.VelvoLix.Core;

namespace FENMERIO.VelvoLix.Components
{
    public class IndexAppList : ComponentBase
    {
        /// <summary>
        /// Starts empty, so the first render shows the heading and an empty row; the whole list is
        /// replaced once loaded.
        /// </summary>
        private List<AskMeApps> _apps = new();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "feature-one style-two mt-1 mb-4");
            builder.AddMarkupContent(2,
                "<div class=\"auto-container\"><div class=\"sec-title centered\">" +
                "<div class=\"sec-title_title\">AI-powered mini apps</div>" +
                "<h2 class=\"sec-title_heading\">Discover what AI can do for you.</h2>" +
                "<div class=\"sec-title_separator\"></div></div></div>");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "auto-container");
            builder.AddAttribute(5, "id", "applist");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "row");

            // Enabled apps sort with key 0 ahead of disabled ones with key 1. OrderBy is stable,
            // so each group keeps the order in which it was fetched.
            foreach (var app in _apps.OrderBy(a => a.IsDisabled ? 1 : 0))
            {
                // Sequence numbers repeat on each iteration and no key is set, so Blazor matches
                // cards to the earlier render by position when diffing.
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "col col-md-4 col-sm-6");
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "card app");

                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "app-header d-flex");
                builder.OpenElement(14, "div");
                builder.OpenElement(15, "img");
                // The image path joins Container and Image with a slash, so "assets" and
                // "chat.png" give "assets/chat.png".
                builder.AddAttribute(16, "src", Configuration.Default.Container + "/" + app.Image);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "flex-fill");
                builder.OpenElement(19, "h4");
                builder.AddContent(20, app.Title);
                builder.CloseElement();
                builder.OpenElement(21, "div");
                builder.AddContent(22, "by ");
                builder.AddContent(23, app.Owner);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "description");
                builder.AddContent(26, app.Description);
                builder.CloseElement();

                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "app-footer d-flex");
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "tag");
                foreach (var tag in app.Tags)
                {
                    // Each tag is rendered with a leading '#', so "ai" becomes "#ai".
                    builder.OpenElement(31, "span");
                    builder.AddContent(32, "#");
                    builder.AddContent(33, tag);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                if (app.IsDisabled)
                {
                    // A disabled app gets an anchor with no href and pointer-events turned off, so
                    // the fixed Thai label cannot be clicked.
                    builder.AddMarkupContent(34, "<a class=\"btn btn-outline-secondary\" style=\"pointer-events: none\">อดใจรออีกเดี๋ยวนะ</a>");
                }
                else
                {
                    builder.OpenElement(35, "a");
                    builder.AddAttribute(36, "class", "btn btn-outline-primary");
                    builder.AddAttribute(37, "href", app.Link);
                    builder.AddContent(38, "เริ่มใช้งาน");
                    builder.CloseElement();
                }

                // Today's date at midnight minus LastUpdated: an app updated 10 days earlier gives
                // 10 < 15 and gets "Update!". This ribbon takes precedence over Preview and also
                // appears on disabled apps. Preview needs the app to be both enabled and flagged.
                if (DateTime.Now.Date.Subtract(app.LastUpdated).TotalDays < 15)
                {
                    builder.AddMarkupContent(39, "<div class=\"ribbon ribbon-top-right yellow\"><span>Update!</span></div>");
                }
                else if (!app.IsDisabled && app.IsPreview)
                {
                    builder.AddMarkupContent(40, "<div class=\"ribbon ribbon-top-right\"><span>Preview</span></div>");
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// async void lets the fetch run without blocking the render; nothing can observe an
        /// exception here, so a failed fetch is caught and leaves the list empty.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                try
                {
                    // Awaited first, so the configuration, including AppList and the Container
                    // used for image paths, is loaded before the fetch reads it.
                    await Configuration.Default.EnsuresInitialized();
                    _apps = await Util.GetJsonFromUrl<List<AskMeApps>>(Configuration.Default.AppList);
                    // OnAfterRender does not start a render on its own, so the fetched cards
                    // appear only after this call.
                    StateHasChanged();
                }
                catch (Exception err)
                {
                    // The failure is reported to Sentry; the user sees no message.
                    Sentry.SentrySdk.CaptureException(err);
                }
            }
        }
    }
}
