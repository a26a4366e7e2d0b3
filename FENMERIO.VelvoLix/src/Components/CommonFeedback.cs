/*
 * Renders three feedback links under one chat answer and sends either a score or a comment about
 * it. SubmitPositiveFeedback and SubmitNegativeFeedback find the last user prompt before Message
 * in Session.ChatPrompts. They send it with the answer text and a score through
 * GCOpenAIPlatform.Instance.SubmitFeedback. SubmitComments puts the same values into
 * FeedbackContext and opens the Bootstrap dialog that CommonFeedbackModal renders; its Send button
 * submits the typed comment later. Results are shown as b5toast messages run through eval, and
 * failures are also captured to Sentry.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.Feedback;
using FENMERIO.TorsaTec.OpenAI;
using FENMERIO.TorsaTec.OpenAI.Types;
using Sentry;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace FENMERIO.VelvoLix.Components;

/// <summary>
/// One instance sits next to each chat message. The links appear only when both parameters are set,
/// and the handlers treat Message as non-null.
/// </summary>
public class CommonFeedback : ComponentBase
{
    [Inject]
    public required IJSRuntime JS { get; set; }

    [Parameter]
    public OpenAIChatMessage? Message { get; set;}

    [Parameter]
    public required OpenAIChatSession? Session { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With a parameter missing, a plain notice replaces the links. That branch uses sequence 0
        // and the main branch uses 1 upward, so the two layouts never share a sequence number when
        // diffing.
        if (Message == null || Session == null)
        {
            builder.AddMarkupContent(0, "<div class=\"feedbacktool\">\r\n        (Feedback currently not available)\r\n    </div>");
            return;
        }

        // flex-row-reverse shows the links right to left, so the frown link, added last, appears
        // leftmost.
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "feedbacktool d-flex flex-row-reverse");

        builder.OpenElement(3, "a");
        // A valueless href keeps the anchor styled as a link. The preventDefault flag on the next
        // line stops the browser from navigating, so only the callback runs.
        builder.AddAttribute(4, "href");
        builder.AddEventPreventDefaultAttribute(5, "onclick", true);
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitPositiveFeedback));
        builder.AddMarkupContent(7, "<i class=\"bi bi-heart-fill\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n        ");

        builder.OpenElement(9, "a");
        builder.AddAttribute(10, "href");
        builder.AddEventPreventDefaultAttribute(11, "onclick", true);
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitComments));
        builder.AddMarkupContent(13, "<i class=\"bi bi-chat-dots-fill\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n        ");

        builder.OpenElement(15, "a");
        builder.AddAttribute(16, "href");
        builder.AddEventPreventDefaultAttribute(17, "onclick", true);
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitNegativeFeedback));
        builder.AddMarkupContent(19, "<i class=\"bi bi-emoji-frown\"></i>");
        builder.CloseElement();

        builder.CloseElement();
    }

    public async Task SubmitPositiveFeedback()
    {
        // Take keeps only the turns before the answer, and the last user content among them is the
        // question. Example: for turns [user A, assistant x, user B, assistant y] with Message =
        // y, idx is 3, Take(3) keeps A, x, B, and the prompt is B. If Message is absent, idx is
        // -1, Take yields nothing and the prompt is null.
        var idx = Session?.ChatPrompts.IndexOf(Message!);
        var prompt = Session?.ChatPrompts.Take(idx!.Value)
            .Where(p => p.Role == "user")
            .Select(p => p.Content)
            .LastOrDefault();
        try
        {
            await GCOpenAIPlatform.Instance.SubmitFeedback(new()
            {
                Score = 1,
                LastModelResponse = Message!.Content,
                LastUserPrompt = prompt,
                CustomContext = Message!.CustomFeedbackContext
            });

            // Not awaited, so the handler finishes without waiting for the browser to show the
            // toast.
            _ = JS.InvokeVoidAsync("eval", "b5toast.success('ขอบคุณมากเลย เราจะพัฒนาให้ดีขึ้น!')");
        }
        catch (Exception ex)
        {
            // Any exception from SubmitFeedback is logged and turned into an error toast, so it
            // never reaches the renderer.
            SentrySdk.CaptureException(ex);
            _ = JS.InvokeVoidAsync("eval", "b5toast.error('อ๋าาา...รบกวนลองใหม่อีกครั้ง')");
        }
    }

    public async Task SubmitNegativeFeedback()
    {
        var idx = Session?.ChatPrompts.IndexOf(Message!);
        var prompt = Session?.ChatPrompts.Take(idx!.Value)
            .Where(p => p.Role == "user")
            .Select(p => p.Content)
            .LastOrDefault();
        try
        {
            // Same payload as the positive handler, but with Score -1.
            await GCOpenAIPlatform.Instance.SubmitFeedback(new()
            {
                Score = -1,
                LastModelResponse = Message!.Content,
                LastUserPrompt = prompt,
                CustomContext = Message!.CustomFeedbackContext
            });

            _ = JS.InvokeVoidAsync("eval", "b5toast.success('ขอบคุณมากเลย เราจะพัฒนาให้ดีขึ้น!')");
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
            _ = JS.InvokeVoidAsync("eval", "b5toast.error('อ๋าาา...รบกวนลองใหม่อีกครั้ง')");
        }
    }

    public async Task SubmitComments()
    {
        var idx = Session?.ChatPrompts.IndexOf(Message!);
        var prompt = Session?.ChatPrompts.Take(idx!.Value)
            .Where(p => p.Role == "user")
            .Select(p => p.Content)
            .LastOrDefault();
        // These values stay in FeedbackContext until the next SubmitComments call overwrites them.
        // The dialog therefore works with whichever comment link was clicked last.
        FeedbackContext.LastUserPrompt = prompt;
        FeedbackContext.LastModelResponse = Message!.Content;
        FeedbackContext.CustomContext = Message!.CustomFeedbackContext;
        // The id must match the id on CommonFeedbackModal's root div. getOrCreateInstance reuses
        // an existing Bootstrap modal for that element.
        _ = JS.InvokeVoidAsync("eval", "bootstrap.Modal.getOrCreateInstance(document.getElementById('commonFeedbackModal')).show()");
    }
}

/// <summary>
/// The comment dialog that CommonFeedback.SubmitComments opens. Placed once in the layout, it sends
/// the comment with the question, answer and custom context staged in FeedbackContext.
/// </summary>
public class CommonFeedbackModal : ComponentBase
{
    [Inject]
    public required IJSRuntime JS { get; set; }

    /// <summary>
    /// Holds the textarea text between renders and across openings of the dialog, until a
    /// successful send clears it.
    /// </summary>
    public string? Comment { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal fade");
        // SubmitComments opens the dialog by this id and SendComment closes it by this id, so
        // renaming it breaks both.
        builder.AddAttribute(2, "id", "commonFeedbackModal");
        builder.AddAttribute(3, "tabindex", "-1");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-dialog");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-content");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-body");
        builder.OpenElement(10, "textarea");
        builder.AddAttribute(11, "class", "form-control");
        builder.AddAttribute(12, "rows", "4");
        builder.AddAttribute(13, "value", Comment);
        // The value attribute plus an oninput binder write Comment on every keystroke, not only
        // when the field loses focus.
        builder.AddAttribute(14, "oninput", EventCallback.Factory.CreateBinder(this, v => Comment = v, Comment));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "modal-footer");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "btn btn-primary");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendComment));
        builder.AddContent(20, "Send");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Sends the comment without a score; the prompt and answer come from FeedbackContext.
    /// </summary>
    public async Task SendComment()
    {
        try
        {
            // The request carries Comment and FeedbackContext.CustomContext as they are. A null or
            // empty Comment is still sent.
            await GCOpenAIPlatform.Instance.SubmitFeedback(new()
            {
                Comment = Comment,
                CustomContext = FeedbackContext.CustomContext
            });

            // Comment is cleared only after success, so the next opening shows an empty box. After
            // a failure the typed text stays for a retry.
            Comment = null;
            _ = JS.InvokeVoidAsync("hideModal", "#commonFeedbackModal");
            _ = JS.InvokeVoidAsync("eval", "b5toast.success('ขอบคุณมากเลย เราจะพัฒนาให้ดีขึ้น!')");
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
            _ = JS.InvokeVoidAsync("eval", "b5toast.error('อ๋าาา...รบกวนลองใหม่อีกครั้ง')");
        }
    }
}
