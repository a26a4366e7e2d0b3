/*
 * Checks OpenAIChatSession in two ways. One test streams a live answer from the platform that
 * StandIn configures and compares the streamed pieces with the returned answer and the session's
 * last prompt. The other builds a session by hand to check QuestionId without any network call.
 */
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.OpenAI;
using FENMERIO.TorsaTec.OpenAI.Types;
using Xunit;

namespace FENMERIO.Tests;

/// <summary>
/// In the StandIn collection because the first test sets the shared static clients.
/// </summary>
[Collection("StandIn")]
public class StreamingChatTests
{
    [Fact]
    public async Task ChatAnswerStreamsTokensThatMakeTheWholeAnswer()
    {
        await StandIn.UseClientsAs("alice");
        var session = new OpenAIChatSession(GCOpenAIPlatform.Instance, "gpt-4o-mini");
        var tokens = new List<string>();
        // Only events whose second item is false are collected; their first item is the text
        // piece.
        session.StreamingResponseReceived += t => { if (!t.Item2) tokens.Add(t.Item1); };
        session.AddNewUserPrompt("Which colour is the sky on a clear day?");

        var answer = await session.InvokeAI(new OpenAIHyperParameter(200, 0));

        // More than one piece shows the answer arrived in parts rather than all at once.
        Assert.True(tokens.Count > 1);
        Assert.Equal(answer, string.Concat(tokens));
        // The answer is also appended to ChatPrompts as the session's last message.
        Assert.Equal(answer, session.ChatPrompts.Last().Content);
        Assert.Contains("sky", answer, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void AnswerSharesTheIdOfTheQuestionAtIndexZero()
    {
        var question = new OpenAIChatMessage { Role = ChatPromptRoles.User, Content = "Where is the bicycle parking?" };
        var answer = new OpenAIChatMessage { Role = ChatPromptRoles.Assistant, Content = "In the basement." };
        var session = new OpenAIChatSession { SessionId = "s1", ChatPrompts = { question, answer } };
        // Session is assigned by hand on both messages, since building the session does not set
        // it.
        question.Session = answer.Session = session;

        Assert.Equal("s1-0", question.QuestionId);
        // The answer at index 1 gets the same id as the question at index 0: the session id
        // followed by -0.
        Assert.Equal("s1-0", answer.QuestionId);
    }
}
