using Blazored.LocalStorage;
using Bunit;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.BlazorCore;
using FENMERIO.TorsaTec.Cube;
using FENMERIO.VelvoLix.Core;
using FENMERIO.VelvoLix.Core.Search;
using FENMERIO.VelvoLix.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FENMERIO.Tests;

/// <summary>
/// Content Me on the seeded cubes (data/config/cubelist.json, data/cubes) through the stand-ins:
/// the session as the page makes it, and the page itself rendered with bUnit.
/// </summary>
[Collection("StandIn")]
public class ContentMeTests
{
    /// <summary>
    /// The question is 61 characters long, so the 60-character session title checked later drops
    /// only the final question mark; a question shorter than 60 would make Question[..60] throw.
    /// </summary>
    const string Question = "How many days of annual leave do permanent employees receive?";
    /// <summary>
    /// Upper bound for every WaitForAssertion here, since a click's search, answer and saving
    /// complete well after the click returns.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Configuration is initialized before its CubeList is read, and Single throws unless the cube
    /// list holds exactly one cube with the requested scope.
    /// </summary>
    static async Task<VectorIndexSearchSession> SessionOn(string scope)
    {
        await StandIn.UseClientsAs("alice");
        await Configuration.Default.EnsuresInitialized();
        var cubes = await Util.GetJsonFromUrl<List<CubeInfo>>(Configuration.Default.CubeList, false);
        var session = new VectorIndexSearchSession(GCOpenAIPlatform.Instance, "gpt-35-turbo");
        session.Scopes.Add(cubes.Single(c => c.Scope == scope));
        return session;
    }

    [Fact]
    public async Task FirstQuestionFindsHitsAndAnswersCitingThem()
    {
        var session = await SessionOn("hr-policies");

        await session.PerformSearch(Question);

        // Single demands exactly one knowledge-placeholder prompt; its References are the hits the
        // search collected for the answer.
        var hits = session.ChatPrompts.Single(p => p.CustomType == "knowledge-placeholder").References;
        var leave = Assert.Single(hits, k => k.SourceId == "hr-policies/annual-leave");
        Assert.Equal(3, leave.Usefulness);
        // The full document was read from the search container, not only the matched paragraph.
        Assert.Contains("carried over", leave.Knowledge);
        var answer = session.ChatPrompts.Last();
        Assert.Equal("assistant", answer.Role);
        Assert.Contains("15 working days", answer.Content);
        // A citation is written as "[ [title](link) ]", with the link taken from the cube's link
        // template.
        Assert.Contains("[ [Annual Leave Policy](https://intranet.example/hr/policies/annual-leave) ]", answer.Content);
        // The first user prompt also gets a ShortContent, which must not be blank.
        Assert.False(string.IsNullOrWhiteSpace(session.ChatPrompts.First(p => p.Role == "user").ShortContent));
    }

    [Fact]
    public async Task FollowUpIsAnsweredFromFoundDocumentsUnlessTheyLackTheAnswer()
    {
        var session = await SessionOn("hr-policies");
        await session.PerformSearch(Question);

        // True means the follow-up was answered from the documents the first search found, without
        // a new search.
        Assert.True(await session.FollowupQuestion("Can unused days be carried over to the next year?"));
        var answer = session.ChatPrompts.Last();
        Assert.Equal("offer-search", answer.CustomType);
        Assert.Contains("31 March", answer.Content);
        // Saving the session and feedback read the question's id in this session.
        Assert.StartsWith(session.SessionId, session.ChatPrompts.Last(p => p.Role == "user").QuestionId);

        // The found documents say nothing about this, so the page searches again.
        Assert.False(await session.FollowupQuestion("Which gateway should the VPN client use?"));
    }

    [Fact]
    public async Task SearchAfterTheEarlierCubeIsRemovedAnswersFromTheCubeNowChosen()
    {
        var session = await SessionOn("hr-policies");
        await session.PerformSearch(Question);
        // A second session is built only to fetch the it-handbook CubeInfo from the cube list.
        var it = (await SessionOn("it-handbook")).Scopes.Single();
        // Clear then Add replaces the chosen cube while the chat history of the first search stays
        // in the session.
        session.Scopes.Clear();
        session.Scopes.Add(it);

        await session.PerformSearch("How do I connect to the VPN gateway?");

        Assert.Contains("[ [VPN Access](https://intranet.example/it/handbook/vpn-access) ]", session.ChatPrompts.Last().Content);
    }

    static async Task<IRenderedComponent<ContentMe>> OpenPage(BunitContext ctx)
    {
        await StandIn.UseClientsAs("alice");
        // In Loose mode, JS calls the test has not set up return default values instead of failing
        // the render.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.AddAuthorization().SetAuthorized("alice@example.com");
        ctx.Services.AddSingleton<IAccessTokenProvider>(new StandInTokens(await StandIn.SignIn("alice")));
        ctx.Services.AddBlazoredLocalStorage();
        var page = ctx.Render<ContentMe>();
        // The seeded cube list has two cubes, and later code picks cards by index 0 and 1 in that
        // order.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".cubeItem").Count), Wait);
        return page;
    }

    // ToggleCube ends by giving every chosen cube the DocuMining container and drawing the page.
    static void Toggle(IRenderedComponent<ContentMe> page, AngleSharp.Dom.IElement clicked, string scope)
    {
        clicked.Click();
        // Until ToggleCube has finished, Single throws or the container is still null, so the
        // assertion keeps being retried.
        page.WaitForAssertion(() => Assert.NotNull(page.Instance.ChatSession.Scopes.Single(s => s.Scope == scope).DocuminingContainer), Wait);
    }

    /// <summary>
    /// The first card is hr-policies because cards follow the cube list's order.
    /// </summary>
    static void SelectHrPolicies(IRenderedComponent<ContentMe> page) =>
        Toggle(page, page.FindAll(".cubeItem button[selectbutton]")[0], "hr-policies");

    static void Ask(IRenderedComponent<ContentMe> page, string question)
    {
        // Change sets the textarea's value through its change event before the submit button is
        // clicked.
        page.Find("#inputbox textarea").Change(question);
        page.Find("#inputbox button.btn-outline-primary").Click();
        // The text box is drawn enabled again by the last render of the submission.
        page.WaitForAssertion(() => Assert.Empty(page.FindAll("#inputbox textarea.disabled")), Wait);
    }

    [Fact]
    public async Task CardSelectsACubeOnceAndItsChipRemovesIt()
    {
        await using var ctx = new BunitContext();
        var page = await OpenPage(ctx);

        // The select button's click reaches ToggleCube through the card only, as in the browser
        // a click on the button also reaches the card.
        Assert.All(page.FindAll(".cubeItem button[selectbutton]"), b => Assert.False(b.HasAttribute("blazor:onclick")));
        // The button is clicked, yet selection happens only because bUnit bubbles the click up to
        // the card's handler.
        SelectHrPolicies(page);
        Assert.Contains("HR Policies", page.Find(".referenceBox").TextContent);
        Assert.Equal("bi bi-check-circle-fill", page.FindAll(".cubeItem button[selectbutton] i")[0].ClassName);
        // The second card is selected by clicking its body directly, the other route into
        // ToggleCube.
        Toggle(page, page.FindAll(".cubeItem .card-body")[1], "it-handbook");
        Assert.Contains("IT Handbook", page.Find(".referenceBox").TextContent);
        // With two cubes chosen, a warning badge appears in the input box; removing one makes it
        // go away again.
        Assert.NotNull(page.Find("#inputbox .bg-warning"));

        // Chips follow the order of selection, so index 1 is the IT Handbook chip.
        page.FindAll(".referenceBox .cubelist > span button")[1].Click();
        page.WaitForAssertion(() => Assert.DoesNotContain("IT Handbook", page.Find(".referenceBox").TextContent), Wait);
        Assert.Empty(page.FindAll("#inputbox .bg-warning"));
        Assert.Equal(["hr-policies"], page.Instance.ChatSession.Scopes.Select(s => s.Scope));
    }

    [Fact]
    public async Task ReferencePreviewShowsItsText()
    {
        await using var ctx = new BunitContext();
        var page = await OpenPage(ctx);
        SelectHrPolicies(page);
        Ask(page, Question);

        // The click runs on the renderer's dispatcher; clicking a useful reference's heading opens
        // the preview modal.
        await page.InvokeAsync(() => page.FindAll(".knowledgeitem.useful").Single(e => e.TextContent.Contains("Annual Leave Policy")).QuerySelector("h4")!.Click());

        page.WaitForAssertion(() => Assert.Contains("15 working days", page.Find("#knowledgeModal pre").TextContent), Wait);
        Assert.Contains("Annual Leave Policy", page.Find("#knowledgeModal .doclink a").TextContent);
    }

    [Fact]
    public async Task AnsweredSessionIsListedReopenedAndDeleted()
    {
        await using var ctx = new BunitContext();
        // Reads the keys the page writes to localStorage through the same JS interop.
        var storage = new BrowserStorage(ctx.JSInterop);
        var page = await OpenPage(ctx);
        SelectHrPolicies(page);
        Ask(page, Question);
        var id = page.Instance.ChatSession.SessionId;
        // After the first answer, the page navigates to the session's own address.
        Assert.EndsWith($"/contentme/{id}", ctx.Services.GetRequiredService<NavigationManager>().Uri);
        Assert.Equal(Question[..60], page.Find($".session-list a[href='/contentme/{id}']").TextContent);

        // This button starts a fresh chat that has no user prompts, while the saved session stays
        // listed.
        page.FindAll("#previousSession button").Single(b => b.TextContent.Contains("ตั้งคำถามใหม่")).Click();
        page.WaitForAssertion(() => Assert.DoesNotContain(page.Instance.ChatSession.ChatPrompts, p => p.Role == "user"), Wait);
        Assert.NotNull(page.Find($".session-list a[href='/contentme/{id}']"));

        // Setting the SessionId parameter reloads the saved session, and its earlier answer is
        // drawn again.
        page.Render(p => p.Add(c => c.SessionId, id));
        page.WaitForAssertion(() => Assert.Contains("15 working days", page.Find("#chatmessage").TextContent), Wait);

        // Deleting asks for confirmation through JS confirm; answering true lets the delete go
        // ahead.
        ctx.JSInterop.Setup<bool>("confirm", _ => true).SetResult(true);
        page.Find(".session-list a[deletebutton]").Click();
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".session-list a")), Wait);
        // The deleted session's localStorage entry is gone as well, not only its list entry.
        Assert.False(storage.Has($"contentme/{id}"));
    }

    /// <summary>
    /// The browser's localStorage as Blazored.LocalStorage reaches it, kept in a dictionary.
    /// </summary>
}
