/*
 * Renders the Chat page with bUnit, signed in as alice, and drives it through its markup. Open
 * waits until three models are listed. Fire runs each find-and-act inside the renderer's
 * dispatcher. Ask and Answered wait until the page is not busy and its last prompt comes from the
 * assistant. The tests cover choosing a model, sending with Enter while tokens stream, listing,
 * reopening and deleting a session, pptx and docx downloads read back from saveFile's base64
 * arguments, feedback rows read from the development table storage, and an image sent to a vision
 * model. The StandIn collection keeps xUnit from running these tests in parallel with others in
 * that collection.
 */
using Azure.Data.Tables;
using Blazored.LocalStorage;
using Bunit;
using DocumentFormat.OpenXml.Packaging;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.Feedback;
using FENMERIO.TorsaTec.OpenAI;
using FENMERIO.TorsaTec.OpenAI.Types;
using FENMERIO.VelvoLix.Components;
using FENMERIO.VelvoLix.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace FENMERIO.Tests;

/// <summary>
/// Chat Me (/chatme) rendered with bUnit against the stand-ins, and its feedback components.
/// </summary>
[Collection("StandIn")]
public class ChatMeTests
{
    /// <summary>
    /// Upper bound for every wait in these tests, because answers arrive through asynchronous calls
    /// that can be slow.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

    // The page signed in as alice, once the models of chatme-models.json are listed.
    static async Task<IRenderedComponent<Chat>> Open(BunitContext ctx)
    {
        // Switches the StandIn clients to alice before anything renders, so the page and direct
        // session calls act for the same user.
        await StandIn.UseClientsAs("alice");
        // Loose mode makes JS calls that no test sets up return defaults instead of throwing, so
        // the page's other interop does not break the render.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.AddAuthorization().SetAuthorized("alice@example.com");
        // Services are registered before Render, because bUnit builds the service provider when
        // the first component renders.
        ctx.Services.AddSingleton<IAccessTokenProvider>(new StandInTokens(await StandIn.SignIn("alice")));
        ctx.Services.AddBlazoredLocalStorage();
        var page = ctx.Render<Chat>();
        // Waiting for three dropdown items proves the model list has loaded before a test clicks a
        // model or reads the chosen one.
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll("#modelSelector .dropdown-item").Count), Wait);
        return page;
    }

    // Finds and fires in one turn of the renderer, so that a render from the page's own async work
    // cannot come between them.
    static void Fire(IRenderedComponent<Chat> page, Action act) => page.InvokeAsync(act).GetAwaiter().GetResult();

    /// <summary>
    /// Single throws unless exactly one dropdown item contains the text, so the model name must
    /// pick out one entry.
    /// </summary>
    static void Choose(IRenderedComponent<Chat> page, string model) =>
        Fire(page, () => page.FindAll("#modelSelector .dropdown-item").Single(a => a.TextContent.Contains(model)).Click());

    // Sends with the button and waits for the finished answer.
    static OpenAIChatMessage Ask(IRenderedComponent<Chat> page, string prompt)
    {
        // Input and click run in separate turns, so the submit button is found in the markup that
        // the input produced.
        Fire(page, () => page.Find("#inputbox textarea").Input(prompt));
        Fire(page, () => page.Find("#inputbox button.submitbutton").Click());
        return Answered(page);
    }

    static OpenAIChatMessage Answered(IRenderedComponent<Chat> page)
    {
        // Reads component state rather than markup; LastOrDefault keeps an empty prompt list from
        // throwing while the wait polls.
        page.WaitForState(() => !page.Instance.IsBusy && page.Instance.ChatSession.ChatPrompts.LastOrDefault()?.Role == "assistant", Wait);
        return page.Instance.ChatSession.ChatPrompts.Last();
    }

    [Fact]
    public async Task ModelsComeFromTheConfigAndOneIsChosen()
    {
        await using var ctx = new BunitContext();
        var page = await Open(ctx);

        // gpt-4o-mini is selected before any choice is made; choosing Gemini Pro stores the id
        // gemini-pro, and the button shows the provider name.
        Assert.Equal("gpt-4o-mini", page.Instance.ChatSession.Model);
        Choose(page, "Gemini Pro");

        Assert.Equal("gemini-pro", page.Instance.ChatSession.Model);
        Assert.Contains("Google Vertex AI", page.Find("#modelSelector button").TextContent);
    }

    [Fact]
    public async Task EnterSendsThePromptAndTheStreamedAnswerAndTokenCountShow()
    {
        await using var ctx = new BunitContext();
        var page = await Open(ctx);
        var tokens = new List<string>();
        // Only events whose Item2 is false are kept as pieces of text; joined together they must
        // equal the stored answer, and there must be more than one.
        page.Instance.ChatSession.StreamingResponseReceived += t => { if (!t.Item2) tokens.Add(t.Item1); };

        Fire(page, () => page.Find("#inputbox textarea").Input("Why do giraffes have such long necks?"));
        // Enter in the textarea sends the prompt without the submit button.
        Fire(page, () => page.Find("#inputbox textarea").KeyPress(new KeyboardEventArgs { Key = "Enter" }));
        var answer = Answered(page);

        Assert.Contains("giraffes", answer.Content);
        Assert.True(tokens.Count > 1);
        Assert.Equal(answer.Content, string.Concat(tokens));
        Assert.Contains(answer.Content, page.Find("#chatmessage").TextContent);
        // The count shown in #modelName must equal CountTokens, which is above zero once a prompt
        // and an answer exist.
        Assert.Contains($"{page.Instance.CountTokens()} tokens.", page.Find("#modelName").TextContent);
        Assert.True(page.Instance.CountTokens() > 0);
    }

    [Fact]
    public async Task AnsweredChatIsListedReopenedByItsUrlAndDeleted()
    {
        await using var ctx = new BunitContext();
        // BrowserStorage sits on the same JSInterop that the page uses, so Has can see what the
        // page stored under chatme/{id}.
        var storage = new BrowserStorage(ctx.JSInterop);
        var page = await Open(ctx);
        Ask(page, "How do bees make honey?");
        var id = page.Instance.ChatSession.SessionId;
        // After the first answer the page navigates to /chatme/{id} and lists the session, titled
        // with its first prompt.
        Assert.EndsWith($"/chatme/{id}", ctx.Services.GetRequiredService<NavigationManager>().Uri);
        Assert.Equal("How do bees make honey?", page.Find($".session-list a[href='/chatme/{id}']").TextContent);

        // A new session holds no user prompt and has a different SessionId.
        Fire(page, () => page.Find("#previousSession button").Click());
        page.WaitForAssertion(() => Assert.DoesNotContain(page.Instance.ChatSession.ChatPrompts, p => p.Role == "user"), Wait);
        Assert.NotEqual(id, page.Instance.ChatSession.SessionId);

        // Rendering again with the SessionId parameter is how a URL reopens a stored chat, so the
        // bee question shows again.
        page.Render(p => p.Add(c => c.SessionId, id));
        page.WaitForAssertion(() => Assert.Contains("bees", page.Find("#chatmessage").TextContent), Wait);
        Assert.Equal(id, page.Instance.ChatSession.SessionId);

        // Deleting asks confirm through JS; answering true lets the delete go on, which empties
        // the list and removes the stored key.
        ctx.JSInterop.Setup<bool>("confirm", _ => true).SetResult(true);
        Fire(page, () => page.Find(".session-list a[deletebutton]").Click());
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".session-list a")), Wait);
        Assert.False(storage.Has($"chatme/{id}"));
    }

    [Fact]
    public async Task PresentationAndEssayAnswersDownloadAsPptxAndDocx()
    {
        await using var ctx = new BunitContext();
        // Each saveFile call is recorded with its arguments: the file name first, then the base64
        // content.
        var saveFile = ctx.JSInterop.SetupModule("/js/savefile.js");
        saveFile.SetupVoid("saveFile", _ => true).SetVoidResult();
        var page = await Open(ctx);

        var slides = Ask(page, "Create a presentation about the water cycle");
        // The answer starts with a marker comment, which makes the page offer Get Presentation;
        // the essay answer has its own marker for Get Word.
        Assert.StartsWith("<!--powerpoint-->", slides.Content);
        Fire(page, () => page.FindAll("button").Single(b => b.TextContent.Contains("Get Presentation")).Click());
        page.WaitForAssertion(() => Assert.Single(saveFile.Invocations["saveFile"]), Wait);
        var essay = Ask(page, "Write an essay about the water cycle");
        Assert.StartsWith("<!--essay-->", essay.Content);
        Fire(page, () => page.FindAll("button").Single(b => b.TextContent.Contains("Get Word")).Click());
        page.WaitForAssertion(() => Assert.Equal(2, saveFile.Invocations["saveFile"].Count), Wait);

        // Keys the saved files by name; ToDictionary throws if the same name was saved twice.
        var saved = saveFile.Invocations["saveFile"].ToDictionary(i => (string)i.Arguments[0]!, i => Convert.FromBase64String((string)i.Arguments[1]!));
        using (var pptx = PresentationDocument.Open(new MemoryStream(saved["presentation.pptx"]), false))
        {
            var texts = pptx.PresentationPart!.SlideParts.SelectMany(s => s.Slide.Descendants<DocumentFormat.OpenXml.Drawing.Text>()).Select(t => t.Text).ToList();
            // Splitting on [Slide gives one part more than there are markers, so a deck with two
            // markers in its answer gives three parts and must have three slides.
            Assert.Equal(slides.Content.Split("[Slide").Length, pptx.PresentationPart.SlideParts.Count());
            // The text after Presentation Title: on its line must be one of the slides' text runs.
            Assert.Contains(slides.Content.Split('\n').First(l => l.StartsWith("Presentation Title:"))["Presentation Title:".Length..].Trim(), texts);
        }
        using var docx = WordprocessingDocument.Open(new MemoryStream(saved["document.docx"]), false);
        // The first line starting with "# " is the essay heading; its text after that prefix must
        // appear in the Word body.
        Assert.Contains(essay.Content.Split('\n').First(l => l.StartsWith("# "))[2..].Trim(), docx.MainDocumentPart!.Document.Body!.InnerText);
    }

    // A question answered by the stand-in and the feedback row stored for that answer.
    static async Task<(OpenAIChatSession session, OpenAIChatMessage answer)> AnsweredSession()
    {
        // The Guid makes the prompt different on every run.
        await StandIn.UseClientsAs("alice");
        var session = new OpenAIChatSession(GCOpenAIPlatform.Instance, "gpt-4o-mini");
        session.AddNewUserPrompt($"Is feedback {Guid.NewGuid():N} stored?");
        await session.InvokeAI(new OpenAIHyperParameter(200, 0));
        return (session, session.ChatPrompts.Last());
    }

    static async Task<TableEntity?> FeedbackRow(string answer, int score)
    {
        // UseDevelopmentStorage=true connects to the local storage emulator, and the feedback
        // table is queried directly rather than through the component.
        var table = new TableClient("UseDevelopmentStorage=true", "feedback");
        // CreateQueryFilter escapes the interpolated values into the filter; the first matching
        // row is returned, or null when none matches.
        await foreach (var row in table.QueryAsync<TableEntity>(TableClient.CreateQueryFilter($"LastModelResponse eq {answer} and Score eq {score}")))
            return row;
        return null;
    }

    [Fact]
    public async Task HeartAndFrownStoreScoredFeedbackAndToast()
    {
        var (session, answer) = await AnsweredSession();
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var tool = ctx.Render<CommonFeedback>(p => p.Add(c => c.Session, session).Add(c => c.Message, answer));

        // Each icon must give a success toast through eval and store its own row, score 1 for the
        // heart and -1 for the frown.
        tool.Find("a:has(.bi-heart-fill)").Click();
        tool.Find("a:has(.bi-emoji-frown)").Click();

        tool.WaitForAssertion(() => Assert.Equal(2, ctx.JSInterop.Invocations["eval"].Count(i => ((string)i.Arguments[0]!).StartsWith("b5toast.success"))), Wait);
        var liked = await FeedbackRow(answer.Content, 1);
        // The row stores the session's only user prompt beside the answer.
        Assert.Equal(session.ChatPrompts.Single(p => p.Role == "user").Content, liked!.GetString("LastUserPrompt"));
        Assert.NotNull(await FeedbackRow(answer.Content, -1));
    }

    [Fact]
    public async Task CommentIsSentFromTheFeedbackModal()
    {
        var (session, answer) = await AnsweredSession();
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var tool = ctx.Render<CommonFeedback>(p => p.Add(c => c.Session, session).Add(c => c.Message, answer));
        // The modal is a separate component: the chat icon opens it through an eval that names
        // commonFeedbackModal, and sending stores the comment with score 0, then closes it through
        // hideModal.
        var modal = ctx.Render<CommonFeedbackModal>();

        tool.Find("a:has(.bi-chat-dots-fill)").Click();
        Assert.Contains("commonFeedbackModal", (string)ctx.JSInterop.Invocations["eval"].Last().Arguments[0]!);
        modal.Find("#commonFeedbackModal textarea").Input("The answer should name its sources.");
        modal.Find("#commonFeedbackModal button").Click();

        modal.WaitForAssertion(() => Assert.Single(ctx.JSInterop.Invocations["hideModal"]), Wait);
        var row = await FeedbackRow(answer.Content, 0);
        Assert.Equal("The answer should name its sources.", row!.GetString("Comment"));
        Assert.Equal(session.ChatPrompts.Single(p => p.Role == "user").Content, row.GetString("LastUserPrompt"));
    }

    [Fact]
    public async Task VisionModelTakesAnImageAndAnswersAboutIt()
    {
        await using var ctx = new BunitContext();
        var page = await Open(ctx);
        // The file picker appears only once a vision model is chosen.
        Assert.Empty(page.FindComponents<SelectFile>());

        Choose(page, "GPT4o (Vision)");
        var picker = page.FindComponent<SelectFile>();
        // A 64 by 48 one-colour JPEG; the answer must name the format and the size, so change
        // these values and the assertions together.
        using var image = new Image<Rgb24>(64, 48, new Rgb24(30, 120, 200));
        using var jpeg = new MemoryStream();
        image.SaveAsJpeg(jpeg);
        // FileSelected is invoked directly with the bytes, so no browser file dialog is needed; it
        // runs on the picker's dispatcher.
        await picker.InvokeAsync(() => picker.Instance.FileSelected.InvokeAsync(("", false, jpeg.ToArray())));
        var answer = Ask(page, "What colour is the sky in this picture?");

        Assert.Contains("JPEG", answer.Content);
        Assert.Contains("64 x 48", answer.Content);
        Assert.NotNull(page.Find("#chatmessage .vision img").GetAttribute("src"));
    }

    /// <summary>
    /// The browser's localStorage as Blazored.LocalStorage reaches it, kept in a dictionary.
    /// </summary>
}
