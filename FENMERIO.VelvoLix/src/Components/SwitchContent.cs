/*
 * Wraps ChildContent in a div whose class is "show" or "hide" followed by CssClass. When
 * ShowCondition is false and CssClass is "panel", it renders an empty div with class "hide panel".
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace FENMERIO.VelvoLix.Components
{
    public class SwitchContent : ComponentBase
    {
        [Parameter]
        public RenderFragment ChildContent { get; set; }

        [Parameter]
        public bool ShowCondition { get; set; } = true;

        [Parameter]
        public string CssClass { get; set; } = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", (ShowCondition ? "show" : "hide") + " " + CssClass);
            // When false, ChildContent leaves the render tree, so its components are disposed and
            // lose their state, rather than just being hidden by the class.
            if (ShowCondition)
            {
                builder.AddContent(2, ChildContent);
            }
            builder.CloseElement();
        }
    }
}
