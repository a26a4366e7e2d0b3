/*
 * Calls the model helpers of GCOpenAIPlatform after selecting the user's clients, and checks
 * replies through markers, fragments and structure rather than exact text. Some checks expect a
 * reply to contain its own input, such as the source text and language code after Translate, or
 * the image format and size in the vision answer.
 */
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.OpenAI;
using FENMERIO.TorsaTec.OpenAI.Types;
using FENMERIO.TorsaTec.PromptTemplate;
using Xunit;

namespace FENMERIO.Tests;

[Collection("StandIn")]
public class LibraryModelTests
{
    /// <summary>
    /// Shared source text, used as prompt content and as the set of sentences a short answer may
    /// quote.
    /// </summary>
    const string Policy = "Employees who cycle to work on three days a week receive a monthly allowance of 600 baht. " +
        "Secure bicycle parking is in the basement of building two. Showers on the ground floor open at six in the morning.";

    [Fact]
    public async Task TranslateReturnsTheTranslatedText()
    {
        await StandIn.UseClientsAs("alice");

        var translated = await GCOpenAIPlatform.Instance.Translate("Bicycle parking is in the basement.", "th");

        Assert.Contains("Bicycle parking is in the basement.", translated);
        Assert.Contains("th", translated);
    }

    [Fact]
    public async Task SpaceFunctionSelectReturnsToolCallsWithArguments()
    {
        await StandIn.UseClientsAs("alice");

        var calls = await GCOpenAIPlatform.Instance.AskMeXCore_SpaceFunctionSelect("Please translate the parking rules into French");

        // Exactly one tool call must be chosen: translate, with "to" set to French.
        var call = Assert.Single(calls);
        Assert.Equal("function", call.Type);
        Assert.Equal("translate", call.Function.Name);
        Assert.Equal("French", call.Function.ArgumentsDictionary["to"]);
    }

    [Fact]
    public async Task InstructAsJsonReturnsTheObjectThePromptAsksFor()
    {
        await StandIn.UseClientsAs("alice");
        // Fills the related-question prompt template with the policy and one question about it.
        var prompt = PromptTemplateUtil.RunHandlebars(GenAI.PROMPT_CLASSIFY_RELATED_QUESTION,
            new { content = Policy, context = new[] { "How much is the monthly cycling allowance?" } });

        // The callback returns false, so a JSON parse error is not retried.
        var result = await GCOpenAIPlatform.Instance.GetGPT35InstructAsJSONResponse(prompt, e => false);

        // The score must be between 1 and 3, and the rationale must refer to the allowance.
        Assert.InRange((int)result["score"], 1, 3);
        Assert.Contains("allowance", (string)result["rationale"]);
    }

    [Fact]
    public async Task InstructAsJsonRetriesWhileOnParseErrorAllowsThenThrows()
    {
        await StandIn.UseClientsAs("alice");
        var errors = new List<Exception>();

        // The callback allows a retry while fewer than two errors have been seen. The first error
        // makes the count 1, so the call is tried again. The second makes it 2, so the method
        // gives up and throws.
        var ex = await Assert.ThrowsAsync<Exception>(() => GCOpenAIPlatform.Instance.GetGPT35InstructAsJSONResponse(
            "Where is the bicycle parking?", e => { errors.Add(e); return errors.Count < 2; }));

        Assert.Equal("Could not get JSON from given prompt", ex.Message);
        Assert.Equal(2, errors.Count);
    }

    [Fact]
    public async Task ChatHelpersAnswerWithThePersonaAndTheirModel()
    {
        await StandIn.UseClientsAs("alice");
        var platform = GCOpenAIPlatform.Instance;
        var essay = "Write a short essay from these notes: " + Policy;

        // The summary persona asks for the essay marker at the start of an essay.
        Assert.StartsWith("<!--essay-->", await platform.GetGPT35Response(essay, GenAI.PROMPT_SUMMARY_PERSONA));
        Assert.StartsWith("<!--essay-->", await platform.GetGPT4Response(essay, GenAI.PROMPT_SUMMARY_PERSONA));
        // Without the persona, no essay marker is added.
        Assert.DoesNotContain("<!--essay-->", await platform.GetGPT35Response(essay));

        var gemini = await platform.GetGeminiResponse($"<content>{Policy}</content>\nAnswer in one sentence.");
        // The argument order makes this check that the whole answer appears inside Policy, so it
        // must quote the text exactly.
        Assert.Contains(gemini, Policy);
    }

    [Fact]
    public async Task GPT432KStreamsPiecesThatMakeTheAnswer()
    {
        await StandIn.UseClientsAs("alice");
        var pieces = new List<string>();
        var done = 0;

        // Pieces arrive through the callback, and a final call with isDone set marks the end.
        var answer = await GCOpenAIPlatform.Instance.GetGPT432KResponse("Write a short essay from these notes: " + Policy,
            GenAI.PROMPT_SUMMARY_PERSONA, streamingCallback: p => { if (p.isDone) done++; else pieces.Add(p.message); });

        Assert.StartsWith("<!--essay-->", answer);
        Assert.True(pieces.Count > 1);
        // The pieces joined must equal the returned answer, and the done signal must come exactly
        // once.
        Assert.Equal(answer, string.Concat(pieces));
        Assert.Equal(1, done);
    }

    [Fact]
    public async Task VisionStreamsAnAnswerAboutTheImage()
    {
        await StandIn.UseClientsAs("alice");
        var platform = GCOpenAIPlatform.Instance;
        var prompt = new OpenAIChatMessage { Role = ChatPromptRoles.User, Content = "What does this bicycle photo show?", VisionContent = LibraryDocuMiningTests.Jpeg() };
        var pieces = new List<string>();
        string final = null;

        // Each streamed piece goes to pieces.Add, and the full answer goes to the last callback.
        await platform.GetStreamingVisionResponse(new List<OpenAIChatMessageForAPI>(), prompt, new OpenAIHyperParameter(300, 0), pieces.Add, s => final = s);

        Assert.Contains("JPEG", final);
        Assert.Contains("60 x 80", final);
        Assert.Equal(final, string.Concat(pieces));
        // Without image bytes, the vision call must throw InvalidOperationException.
        prompt.VisionContent = null;
        await Assert.ThrowsAsync<InvalidOperationException>(() => platform.GetStreamingVisionResponse(
            new List<OpenAIChatMessageForAPI>(), prompt, new OpenAIHyperParameter(300, 0), _ => { }, _ => { }));
    }
}
