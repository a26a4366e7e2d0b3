/*
 * Tests the bot chat in two ways: on a BrownieBotInstance loaded directly, and through the
 * BrownieBot component rendered with bUnit. Each path first points the shared clients at a user
 * with StandIn.UseClientsAs, then reads the bot, submits questions and checks citations, hit
 * counts, modal contents and personas. Answers mark citations as markdown links whose target calls
 * ReferenceClick with a knowledge RowKey or a document page Id. CitationLink parses those links,
 * and AssertCitationsLinkTheirReferences ties each number to the answer's reference list. The
 * class is in the StandIn collection, so xUnit does not run it in parallel with other classes of
 * that collection.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Bunit;
using Bunit.TestDoubles;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.Brownie;
using FENMERIO.TorsaTec.DocumentEmbedding;
using FENMERIO.TorsaTec.OpenAI.Types;
using FENMERIO.VelvoLix.Pages.Apps.Components;
using FENMERIO.VelvoLix.Pages.Apps.Types.Brownie;
using FENMERIO.VelvoLix.Pages.BrowniePublic;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FENMERIO.Tests;

/// <summary>
/// The bot chat of Brownie's Use tab and Temjai, against the stand-ins and the seeded public bot
/// hradvisor.
/// </summary>
[Collection("StandIn")]
public class BotChatTests
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Matches a citation such as [[2]](#callDotNet/ReferenceClick/abc). Group 1 is the one-based
    /// reference number (2), and group 2 is everything after ReferenceClick/ up to the closing
    /// parenthesis (abc). It is internal so that BrownieTests can parse citations the same way.
    /// </summary>
    internal static readonly Regex CitationLink = new(@"\[\[(\d+)\]\]\(#callDotNet/ReferenceClick/([^)]+)\)");

    // Loads the bot as BrownieBot.LoadBot does.
    static async Task<BrownieBotInstance> LoadBot()
    {
        // Runs before GetBot so that the bot is read through alice's clients.
        await StandIn.UseClientsAs("alice");
        var bot = await BrownieBotInstance.GetBot("hradvisor");
        // No component is rendered on this path, so the re-render callback is a no-op.
        bot.StateHasChanged = () => { };
        // Whenever the bot needs a token, it gets a fresh sign-in for alice.
        bot.TokenIsRequired = () => StandIn.SignIn("alice");
        await bot.ReadBotData();
        bot.RestartSession();
        return bot;
    }

    // The chat component with the bot loaded, as Temjai shows it to alice.
    internal static async Task<(BunitContext ctx, IRenderedComponent<BrownieBot> chat)> OpenChat(string bot = "hradvisor")
    {
        await StandIn.UseClientsAs("alice");
        // The caller owns the returned context and must dispose it; every test here wraps it in a
        // using.
        var ctx = new BunitContext();
        // Loose mode lets the component's JS calls, eval among them, pass without a prior Setup;
        // they return default values and are still recorded in Invocations.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var chat = ctx.Render<BrownieBot>(p => p.Add(c => c.BotName, bot));
        chat.Instance.TokenIsRequired = () => StandIn.SignIn("alice");
        // The token callback is set before LoadBot, so any token the load asks for comes from
        // alice's sign-in. The load runs on the renderer's dispatcher.
        await chat.InvokeAsync(() => chat.Instance.LoadBot());
        return (ctx, chat);
    }

    static async Task Ask(IRenderedComponent<BrownieBot> chat, string question)
    {
        // The question is typed into the .firstmessage textarea through an input event, and that
        // box's button then sends it.
        await chat.InvokeAsync(() => chat.Find(".firstmessage textarea").Input(question));
        await Click(chat, ".firstmessage button");
        // Passes as soon as the bot is idle and the session holds any assistant message. With an
        // earlier answer in the session this can pass at once, so Ask fits only the first question
        // of a chat.
        chat.WaitForState(() => !chat.Instance.IsBusy && chat.Instance.Bot.ChatSession.ChatPrompts.Any(m => m.Role == "assistant"), Wait);
    }

    // Found and clicked in one go, as the chat re-renders while hit counts and tokens arrive.
    static Task Click(IRenderedComponent<BrownieBot> chat, string selector, string text = "") =>
        chat.InvokeAsync(() => chat.FindAll(selector).First(e => e.TextContent.Contains(text)).Click());

    // Each citation [n] links to the n-th reference of the answer.
    static void AssertCitationsLinkTheirReferences(OpenAIChatMessage answer)
    {
        var links = CitationLink.Matches(answer.Content);
        // Checked first because Assert.All passes on an empty set, so an answer without any
        // citation would otherwise pass.
        Assert.NotEmpty(links);
        // Citation numbers are one-based: [[1]] must carry the SourceId of References[0]. A number
        // beyond the list fails the test with an indexing exception.
        Assert.All(links, l => Assert.Equal(answer.References[int.Parse(l.Groups[1].Value) - 1].SourceId, l.Groups[2].Value));
    }

    // The entry's use count as the sidebar reads it.
    static async Task<int> HitCount(string rowKey)
    {
        // Loads a separate bot on every call, so the count comes from a fresh read and not from
        // the instance the chat under test holds.
        var bot = await LoadBot();
        // Counts are made available for the Leave group before the lookup, so the rowKey passed in
        // must be an entry of that group, as HR-LV-002 is.
        await bot.EnsuresHitCountAvailable("Leave");
        return bot.BotKnowledgeLookup[rowKey].HitCount;
    }

    [Fact]
    public async Task QuestionIsAnsweredFromTheBotKnowledgeWithCitationLinks()
    {
        var bot = await LoadBot();

        await bot.SubmitPrompt("How many days of annual leave do permanent employees get?");

        var answer = bot.ChatSession.ChatPrompts.Last(m => m.Role == "assistant");
        var annualLeave = bot.BotKnowledgeList.Single(k => k.RefId == "HR-LV-001");
        // The answer must repeat the annual-leave figure, and at least one of its citations must
        // point at the RowKey of the seeded HR-LV-001 entry.
        Assert.Contains("15 working days of annual leave", answer.Content);
        Assert.Contains(CitationLink.Matches(answer.Content), l => l.Groups[2].Value == annualLeave.RowKey);
        AssertCitationsLinkTheirReferences(answer);
    }

    [Fact]
    public async Task CitationsLinkTheirKnowledgeWithTenOrMoreReferences()
    {
        var bot = await LoadBot();
        // Every entry is a candidate and is used without classification, so the first question
        // brings in ten references (REF-0 to REF-9) and the second its new entry as REF-10.
        bot.BotSettings.Flag_MatchAll = true;
        bot.SmallGroupThreshold = 100;
        bot.MatchMinimumCandidates = 100;
        // Pads the knowledge list with meeting-room entries until it holds ten; if it already
        // holds ten or more, none are added.
        for (int i = bot.BotKnowledgeList.Count; i < 10; i++)
        {
            bot.BotKnowledgeList.Add(new BrownieKnowledgeEntry { RowKey = Guid.NewGuid().ToString(), QuestionGroup = "Rooms", Question = $"Where is meeting room {i}?", Answer = $"Meeting room {i} is on floor {i}.", VectorBase64 = "" });
        }
        await bot.SubmitPrompt("Where is meeting room 8?");
        var bicycle = new BrownieKnowledgeEntry { RowKey = Guid.NewGuid().ToString(), QuestionGroup = "Facilities", Question = "Where do I park my bicycle?", Answer = "Bicycles go in the basement rack next to the lifts.", VectorBase64 = "" };
        // The bicycle entry is added only after the first answer, so it joins the session's
        // KnowledgeSources after the ten sources already there.
        bot.BotKnowledgeList.Add(bicycle);

        await bot.SubmitPrompt("Where can I park my bicycle?");

        // REF-10 begins with the same characters as REF-1. The checks below confirm that the
        // answer's link for it still carries the bicycle entry's RowKey.
        Assert.Equal("REF-10", bot.ChatSession.KnowledgeSources.Single(k => k.SourceId == bicycle.RowKey).InternalId);
        var answer = bot.ChatSession.ChatPrompts.Last(m => m.Role == "assistant");
        Assert.Contains("basement rack", answer.Content);
        Assert.Contains(CitationLink.Matches(answer.Content), l => l.Groups[2].Value == bicycle.RowKey);
        AssertCitationsLinkTheirReferences(answer);
    }

    [Fact]
    public async Task MergedDocumentPagesAnswerAndADocumentWithoutPagesIsPassedOver()
    {
        var bot = await LoadBot();
        // With the knowledge entries removed, only document pages can supply the answer.
        bot.BotKnowledgeList.Clear();
        bot.BotSettings.Flag_MergePDF = true;
        // The page's vector comes from GenAI.Embeddings; the tuple on the next line then fills in
        // its text fields and marks it as page 1.
        var page = await GenAI.Embeddings("Scones are baked at 200 degrees for 12 minutes.");
        (page.OriginalContent, page.Chunk, page.ContentSourcePage) = ("Scones are baked at 200 degrees for 12 minutes.", "Scones are baked at 200 degrees for 12 minutes.", 1);
        // A document marked complete but holding no embeddings. The bot must pass over it, and the
        // other document must still answer.
        bot.BotDocuments.Add(new EmbeddedDocument { OriginalFileName = "empty.pdf", IsEmbeddingCompleted = true });
        bot.BotDocuments.Add(new EmbeddedDocument { OriginalFileName = "bakery.pdf", IsEmbeddingCompleted = true, Embeddings = { page } });

        await bot.SubmitPrompt("How long are scones baked?");

        var answer = bot.ChatSession.ChatPrompts.Last(m => m.Role == "assistant");
        Assert.Contains("12 minutes", answer.Content);
        // Document citations carry the page's Id where knowledge citations carry a RowKey.
        Assert.Contains(CitationLink.Matches(answer.Content), l => l.Groups[2].Value == page.Id);
    }

    [Fact]
    public async Task PickedGroupShowsItsTopQuestionsWithHitCountsThatGrowWhenOneIsOpened()
    {
        var (ctx, chat) = await OpenChat();
        using var _ = ctx;
        // Picks the Leave group in the sidebar; its top-question list must then show exactly three
        // entries.
        await Click(chat, "#sidebar .parent > div", "Leave");
        chat.WaitForAssertion(() => Assert.Equal(3, chat.FindAll(".topfaq .faq > div").Count), Wait);
        var entry = chat.Instance.Bot.BotKnowledgeList.Single(k => k.RefId == "HR-LV-002");
        // The count is read before the entry is opened, through a separately loaded bot.
        var before = await HitCount(entry.RowKey);

        // Opening the entry shows its answer in #qaModal and increments its use count.
        await Click(chat, ".topfaq .faq > div", entry.Question);

        Assert.Contains(entry.Answer, chat.Find("#qaModal").TextContent);
        var after = before;
        // The increment is stored asynchronously, so the count is polled every 250 ms for at most
        // 40 tries, about 10 s, until it differs from before.
        for (int i = 0; i < 40 && after == before; i++)
        {
            await Task.Delay(250);
            after = await HitCount(entry.RowKey);
        }
        Assert.True(after > before);
        // A second chat opened after the increment must show the stored count beside the question.
        // For example, when after is 4, the question's small tag reads ✨ 4.
        var (ctx2, chat2) = await OpenChat();
        using var __ = ctx2;
        await Click(chat2, "#sidebar .parent > div", "Leave");
        chat2.WaitForAssertion(() => Assert.Contains(chat2.FindAll(".topfaq .faq > div"), d => d.TextContent.Contains(entry.Question) && d.QuerySelector("small")!.TextContent.Trim() == $"✨ {after}"), Wait);
    }

    [Fact]
    public async Task ReferenceTileAndCitationLinkOpenTheirKnowledgeWithItsMoreInfoLink()
    {
        var (ctx, chat) = await OpenChat();
        using var _ = ctx;
        // Asks about two kinds of leave so that both HR-LV-001 and HR-LV-003 are expected among
        // the answer's references.
        await Ask(chat, "How many days of annual leave and sick leave do I get?");
        var answer = chat.Instance.Bot.ChatSession.ChatPrompts.Last(m => m.Role == "assistant");
        var sick = chat.Instance.Bot.BotKnowledgeList.Single(k => k.RefId == "HR-LV-003");
        var annual = chat.Instance.Bot.BotKnowledgeList.Single(k => k.RefId == "HR-LV-001");

        // Clicks the reference tile whose text contains the sick-leave answer.
        await Click(chat, "#messages .references > div", sick.Answer);

        chat.WaitForAssertion(() => Assert.Contains(sick.Answer, chat.Find("#qaModal").TextContent), Wait);
        // The sick-leave entry's modal offers no more-info link button; the annual-leave modal
        // below must offer one.
        Assert.Empty(chat.FindAll("#qaModal a.btn"));

        // What hijacklink does with the answer's link: ReferenceClick with the link's argument.
        var link = CitationLink.Matches(answer.Content).Single(l => l.Groups[2].Value == annual.RowKey);
        await chat.InvokeAsync(() => chat.Instance.ReferenceClick(link.Groups[2].Value));

        // The citation opens the annual-leave entry, and the modal's button links to that entry's
        // Url.
        Assert.Contains(annual.Answer, chat.Find("#qaModal").TextContent);
        Assert.Equal(annual.Url, chat.Find("#qaModal a.btn").GetAttribute("href"));
        // The modal is opened through JS, so the toggle call appears among the recorded eval
        // invocations.
        Assert.Contains(ctx.JSInterop.Invocations["eval"], i => (string)i.Arguments[0]! == "$('#qaModal').modal('toggle')");
    }

    [Fact]
    public async Task ChosenPersonaLeadsTheChatAnswersCanBeRatedAndRestartStartsANewTopic()
    {
        await StandIn.UseClientsAs("alice");
        // A ten-letter random suffix gives every run its own bot in the shared storage.
        var name = "botchat" + new string(RandomNumberGenerator.GetItems<char>("abcdefghijklmnopqrstuvwxyz", 10));
        // Creates the bot and saves two personas through the gatekeeper, Default first and Butler
        // second.
        await AskMeXGateKeeperClient.Instance.PostJsonAsync("/api/askmegatekeeper_botnoy_createbot", new { name }, "botchat-tests", "tests");
        await AskMeXGateKeeperClient.Instance.PostJsonAsync("/api/askmegatekeeper_botnoy_savesettings", new
        {
            bot = name,
            settings = new BrownieSettings { Name = name, Prompt_PersonaList = { new() { Title = "Default", Prompt = "Be brief.", FinalPrompt = "{{user_question}}" }, new() { Title = "Butler", Prompt = "Answer as a butler.", FinalPrompt = "{{user_question}}" } } }
        }, "botchat-tests", "tests");
        var (ctx, chat) = await OpenChat(name);
        using var _ = ctx;

        // Butler is chosen from the welcome dropdown before the first question is asked.
        await Click(chat, "#welcome .persona .dropdown-item", "Butler");
        await Ask(chat, "Who are you?");

        // The session's first prompt is the chosen persona's system prompt, not the default one.
        Assert.Equal("Answer as a butler.", chat.Instance.Bot.ChatSession.ChatPrompts[0].Content);
        // Rates the answer through the first feedback link; success shows as an eval call that
        // starts with b5toast.success.
        await Click(chat, "#messages .feedbacktool a");
        chat.WaitForAssertion(() => Assert.Contains(ctx.JSInterop.Invocations["eval"], i => ((string)i.Arguments[0]!).StartsWith("b5toast.success")), Wait);

        // Restart must clear the messages and show the welcome screen again while keeping the
        // chosen persona.
        await Click(chat, "#restart button");

        chat.WaitForAssertion(() => Assert.Empty(chat.FindAll("#messages > div[role]")), Wait);
        Assert.DoesNotContain("hidden", chat.Find("#welcome").ClassName ?? "");
        Assert.Equal("Butler", chat.Instance.Bot.SelectedPersona.Title);
    }

    /// <summary>
    /// The cases: alice holds the role and a valid token, so she sees the bot. carol is signed in
    /// without the role and gets the sign-in button, as does an anonymous user. alice with a token
    /// that expired an hour ago is sent to /authentication/login.
    /// </summary>
    [Theory]
    [InlineData("alice", 60, "bot")]
    [InlineData("carol", 60, "sign-in")]
    [InlineData(null, 60, "sign-in")]
    [InlineData("alice", -60, "login")]
    public async Task TemjaiLoadsTheBotForTheRoleAndOtherwiseAsksForSignIn(string? user, int tokenMinutes, string expected)
    {
        // Anonymous runs still use alice's clients and token; only the authorization state
        // differs.
        await StandIn.UseClientsAs(user ?? "alice");
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var auth = ctx.AddAuthorization();
        if (user != null)
        {
            auth.SetAuthorized(user + "@example.com");
            // Only alice receives the torsatec-user role; carol is authenticated without it.
            if (user == "alice") auth.SetRoles("torsatec-user");
        }
        ctx.Services.AddOptions();
        // The token provider hands out a real sign-in token that expires tokenMinutes from now, so
        // -60 gives a token that has already expired.
        ctx.Services.AddSingleton<IAccessTokenProvider>(new StandInTokens(await StandIn.SignIn(user ?? "alice"), DateTimeOffset.UtcNow.AddMinutes(tokenMinutes)));
        var navigation = ctx.Services.GetRequiredService<BunitNavigationManager>();

        var page = ctx.Render<Temjai>();

        if (expected == "bot")
        {
            // The seeded bot's three groups must appear in the sidebar in this order.
            page.WaitForAssertion(() => Assert.Equal(new[] { "Benefits", "Leave", "Working Hours" }, page.FindAll("#sidebar .parent > div").Select(d => d.TextContent)), Wait);
            Assert.Contains("Hello! I am the HR Advisor.", page.Markup);
        }
        else
        {
            // Only the login case may navigate to /authentication/login; the sign-in cases must
            // stay on the page.
            page.WaitForAssertion(() => Assert.Equal(expected == "login", navigation.Uri.EndsWith("/authentication/login")), Wait);
            // Conversely, only the sign-in cases show exactly one sign-in button.
            Assert.Equal(expected == "sign-in", page.FindAll(".aiapp-temjai-signin button").Count == 1);
            Assert.Empty(page.FindAll("#sidebar .parent > div"));
        }
    }
}
