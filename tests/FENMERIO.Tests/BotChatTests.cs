using System.Text.RegularExpressions;
using FENMERIO.TorsaTec.Brownie;
using FENMERIO.VelvoLix.Pages.Apps.Types.Brownie;
using Xunit;

namespace FENMERIO.Tests;

/// <summary>
/// The bot chat of Brownie's Use tab and Temjai, against the stand-ins and the seeded public bot
/// hradvisor.
/// </summary>
[Collection("StandIn")]
public class BotChatTests
{
    static readonly Regex CitationLink = new(@"\[\[(\d+)\]\]\(#callDotNet/ReferenceClick/([^)]+)\)");

    // Loads the bot as BrownieBot.LoadBot does.
    static async Task<BrownieBotInstance> LoadBot()
    {
        await StandIn.UseClientsAs("alice");
        var bot = await BrownieBotInstance.GetBot("hradvisor");
        bot.StateHasChanged = () => { };
        bot.TokenIsRequired = () => StandIn.SignIn("alice");
        await bot.ReadBotData();
        bot.RestartSession();
        return bot;
    }

    // Each citation [n] links to the n-th reference of the answer.
    static void AssertCitationsLinkTheirReferences(FENMERIO.TorsaTec.OpenAI.Types.OpenAIChatMessage answer)
    {
        var links = CitationLink.Matches(answer.Content);
        Assert.NotEmpty(links);
        Assert.All(links, l => Assert.Equal(answer.References[int.Parse(l.Groups[1].Value) - 1].SourceId, l.Groups[2].Value));
    }

    [Fact]
    public async Task QuestionIsAnsweredFromTheBotKnowledgeWithCitationLinks()
    {
        var bot = await LoadBot();

        await bot.SubmitPrompt("How many days of annual leave do permanent employees get?");

        var answer = bot.ChatSession.ChatPrompts.Last(m => m.Role == "assistant");
        var annualLeave = bot.BotKnowledgeList.Single(k => k.RefId == "HR-LV-001");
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
        for (int i = bot.BotKnowledgeList.Count; i < 10; i++)
        {
            bot.BotKnowledgeList.Add(new BrownieKnowledgeEntry { RowKey = Guid.NewGuid().ToString(), QuestionGroup = "Rooms", Question = $"Where is meeting room {i}?", Answer = $"Meeting room {i} is on floor {i}.", VectorBase64 = "" });
        }
        await bot.SubmitPrompt("Where is meeting room 8?");
        var bicycle = new BrownieKnowledgeEntry { RowKey = Guid.NewGuid().ToString(), QuestionGroup = "Facilities", Question = "Where do I park my bicycle?", Answer = "Bicycles go in the basement rack next to the lifts.", VectorBase64 = "" };
        bot.BotKnowledgeList.Add(bicycle);

        await bot.SubmitPrompt("Where can I park my bicycle?");

        Assert.Equal("REF-10", bot.ChatSession.KnowledgeSources.Single(k => k.SourceId == bicycle.RowKey).InternalId);
        var answer = bot.ChatSession.ChatPrompts.Last(m => m.Role == "assistant");
        Assert.Contains("basement rack", answer.Content);
        Assert.Contains(CitationLink.Matches(answer.Content), l => l.Groups[2].Value == bicycle.RowKey);
        AssertCitationsLinkTheirReferences(answer);
    }
}
