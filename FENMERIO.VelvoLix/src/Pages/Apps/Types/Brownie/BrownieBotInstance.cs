/*
 * Drives one chat bot session that answers a user's question from two kinds of reference material:
 * question-and-answer rows read from an Azure table, and pages of pre-embedded documents read from
 * blob storage. GetBot loads the settings and the table access URL; ReadBotData and
 * ReadBotDocument then fill the knowledge list and the document list, and RestartSession prepares
 * a chat session. SubmitPrompt runs the pipeline: an optional rewrite of follow-up questions,
 * group selection and vector scoring of rows, page scoring of documents, relevance filtering, and
 * insertion of the surviving items as numbered knowledge messages. After the model answers, its
 * REF citations become numbered links and uncited knowledge messages are removed. Progress is
 * reported through StateHasChanged and through system messages that are kept out of the model
 * context.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

using Azure.Data.Tables;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Sentry;

using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.BlazorCore;
using FENMERIO.TorsaTec.Brownie;
using FENMERIO.TorsaTec.Core;
using FENMERIO.TorsaTec.DocumentEmbedding;
using FENMERIO.TorsaTec.KnowledgeTracking;
using FENMERIO.TorsaTec.OpenAI;
using FENMERIO.TorsaTec.OpenAI.Types;
using FENMERIO.TorsaTec.Workspace;

using Blazored.LocalStorage;
using System.Collections.Concurrent;
using Azure.Storage.Blobs;
using ExcelDataReader;
using FENMERIO.TorsaTec.PromptTemplate;
using UglyToad.PdfPig.Writer;

namespace FENMERIO.VelvoLix.Pages.Apps.Types.Brownie;

/// <summary>
/// Holds the state of one bot and its chat: settings, knowledge rows, documents, the current chat
/// session and the last match result. Its methods share ChatSession, whose KnowledgeSources list is
/// only added to here. That list sets the next REF id and decides which sources are skipped as
/// already used.
/// </summary>
public class BrownieBotInstance
{
    #region Internal Class
    /// <summary>
    /// Result of FindMatch: the group names the model proposed and the candidate rows chosen. When
    /// vector scoring runs, there are at most MatchMinimumCandidates rows.
    /// </summary>
    public class MatchResult
    {
        public List<string> MatchingGroups { get; set; } = new();
        public List<BrownieKnowledgeEntry> MatchingEntries { get; set; } = new();
    }
    /// <summary>
    /// One document page matched against a query. Certainty is the cosine similarity to the query,
    /// or a fixed 0.8 when scoring is skipped.
    /// </summary>
    public class FileMatchResult
    {
        public EmbeddedDocument Document { get; set; }
        public EmbeddingsChunk Chunk { get; set; }
        public double Certainty { get; set; }
    }

    private enum QuestionKind
    {
        UnRelated = 0,
        Related = 1,
        FollowUp = 2
    }
    /// <summary>
    /// Groups whose hit counts EnsuresHitCountAvailable has already requested. A group is added
    /// before its request is sent, so later calls for it return at once even if that request is
    /// still running or failed.
    /// </summary>
    private HashSet<string> _LoadedGroup = new HashSet<string>();
    #endregion

    /// <summary>
    /// Raw bot record kept by InitilizeSettings. ReadBotData reads its sasUrl, so InitilizeSettings
    /// must run first.
    /// </summary>
    private JObject _BotInfo;

    #region Properties
    public string Name { get; set; }
    /// <summary>
    /// Sent with every gateway call, and set as the platform AppId in RestartSession.
    /// </summary>
    public string AppId => $"Brownie-{Name}";
    /// <summary>
    /// Replaced by RestartSession, and passed to gateway calls together with AppId.
    /// </summary>
    public String UserSessionId { get; set; } = Guid.NewGuid().ToString();
    public BrownieSettings BotSettings { get; set; } = new BrownieSettings();
    public BrownieSettings.PersonaPrompt SelectedPersona { get; set; } = new BrownieSettings.PersonaPrompt();
    public List<BrownieKnowledgeEntry> BotKnowledgeList { get; set; } = new List<BrownieKnowledgeEntry>();
    /// <summary>
    /// Rebuilt from BotKnowledgeList, keyed by RowKey, at the end of ReadBotData.
    /// EnsuresHitCountAvailable uses it to apply hit counts.
    /// </summary>
    public Dictionary<string, BrownieKnowledgeEntry> BotKnowledgeLookup { get; set; } = new ();
    public OpenAIHyperParameter OpenAIHyperParameter { get; set; } = new ();
    public OpenAIChatSession ChatSession { get; set; } = new ();
    public ContainerInfo BotWorkspace { get; set; }
    public List<EmbeddedDocument> BotDocuments { get; private set; } = new();
    public bool IsBusy { get; set; }
    public string LatestVerboseLog { get; private set; }
    public double MatchThreshold { get; set; } = 0.75;
    /// <summary>
    /// Number of top-scored rows that FindMatch returns. The merge methods also stop adding sources
    /// once they hold more than this many.
    /// </summary>
    public int MatchMinimumCandidates { get; set; } = 5;
    /// <summary>
    /// FindMatch skips embedding when there are this many candidate rows or fewer. MergeKnowledge
    /// skips relevance classification for a match list of this size or less.
    /// </summary>
    public int SmallGroupThreshold { get; set; } = 4;
    /// <summary>
    /// MergeKnowledgeFromFileMatch skips relevance classification when it receives this many pages
    /// or fewer.
    /// </summary>
    public int SmallPDFMatchThreshold { get; set; } = 5; // LLMMatchingSummaryPage
    /// <summary>
    /// Largest number of groups the group-selection prompt asks the model to list.
    /// </summary>
    public int MaxMatchingGroup { get; set; } = 3;
    /// <summary>
    /// Distinct tags of the last processed answer: the knowledge groups and document file names it
    /// cited.
    /// </summary>
    public List<String> MatchGroups { get; set; } = new();
    public BrownieBotInstance.MatchResult LatestMatchResult { get; set; } = new();
    public bool HasAnyPromptFromUser { get; private set; }
    /// <summary>
    /// Finds the first http or https URL with a dotted host name. FixBotData moves that URL out of
    /// an answer and into the entry's Url.
    /// </summary>
    Regex _MatchUrl = new Regex(@"(?:http(s)?://)(?:www\.)?([a-zA-Z0-9-]+(\.[a-zA-Z0-9-]+)+)(/[a-zA-Z0-9-._~:/?#[\]@!$&'()*+,;=]*)?");
    #endregion

    #region Event

    /// <summary>
    /// Several methods invoke this without a null check, so it must be assigned before loading data
    /// or submitting prompts.
    /// </summary>
    public Action StateHasChanged;
    /// <summary>
    /// Receives the chat session's streaming responses: the partial text and whether the stream has
    /// finished.
    /// </summary>
    public Action<(string partial, bool isDone)> StreamingUpdate;
    /// <summary>
    /// Must return a non-empty access token, or RefreshToken throws.
    /// </summary>
    public Func<Task<string>> TokenIsRequired;
    #endregion

    #region Get Actual URL
    /// <summary>
    /// With no workspace, the URL's host is dropped and its path is placed under the configured
    /// container; a URL with path /img/a.png becomes {ConfigContainer}/img/a.png. With a workspace,
    /// the SAS token and a tick-based time value are appended, so each call gives a different URL.
    /// </summary>
    public string GetActualStroageUrl(string url)
    {
        // Null or empty input is returned unchanged, which also keeps new Uri from throwing on it.
        if (string.IsNullOrEmpty(url))
            return url;

        if (BotWorkspace == null)
        {
            // Build container url from backend
            Uri originalUri = new Uri(url);
            string path = originalUri.AbsolutePath;

            return $"{AskMeXGateKeeperClient.Instance.ConfigContainer.TrimEnd('/')}/{path.TrimStart('/')}";
        }

        return $"{url}{BotWorkspace.SASToken}&time={DateTime.Now.Ticks}";
    }
    #endregion

    #region EnsuresHitCountAvailable
    /// <summary>
    /// Fetches tracked usage counts for one group, at most once per instance, and copies each count
    /// into the matching knowledge row's HitCount.
    /// </summary>
    public async Task EnsuresHitCountAvailable(string group)
    {
        if (_LoadedGroup.Contains(group))
            return;
        _LoadedGroup.Add(group);
        
        // Runs on a worker thread. The awaited task ends only after StateHasChanged has been
        // called.
        await Task.Run(async () =>
        {      
            var groupCounterResp = await AskMeXGateKeeperClient.Instance.PostJsonAsync("/api/AskMeGateKeeper_KnowledgeTracking_Read", 
                new { filter = $"brownie:{Name}-group:{group}" },
                AppId, UserSessionId);

            // A counter with a four-part colon key is keyed by its last part, e.g. a:b:c:d gives
            // d, and that part is looked up as a RowKey. Keys with any other number of parts are
            // used whole.
            var totalCounters = groupCounterResp["counter"].ToObject<List<TrackingEntry>>()
                .ToDictionary(counter => {
                    // Get Last Key
                    var arr = counter.Key.Split(':', StringSplitOptions.RemoveEmptyEntries);
                    if (arr.Length == 4)
                        return arr[3];
                    return counter.Key;
                });

            foreach(var key in totalCounters.Keys)
            {
                // Counters whose key names no loaded row are ignored.
                var entry = BotKnowledgeLookup.GetValueOrDefault(key);
                if (entry != null)
                {
                    entry.HitCount = totalCounters[key].TotalUsage;
                }
            }
            StateHasChanged();
        });
    }
    #endregion

    #region GenAI
    /// <summary>
    /// Gets a token through TokenIsRequired and gives it to both the model platform and the gateway
    /// client. SubmitPromptInternal, FindMatch and GetQueryEmbedding call this before using the
    /// model.
    /// </summary>
    async Task RefreshToken()
    {
        var accessToken = await TokenIsRequired();
        if (string.IsNullOrEmpty(accessToken))
        {
            throw new InvalidOperationException("Could not get access_token");
        }

        GCOpenAIPlatform.Instance.UserToken = accessToken;
        AskMeXGateKeeperClient.Instance.AccessToken = accessToken;
    }
    /// <summary>
    /// Starts a new chat under a new session id. It points the platform at this bot's AppId and
    /// session, refreshes the token, creates a gpt-4 session with the selected persona, and resets
    /// HasAnyPromptFromUser and MatchGroups.
    /// </summary>
    public async void RestartSession()
    {
        UserSessionId = Guid.NewGuid().ToString();
        GCOpenAIPlatform.Instance.AppId = AppId;
        GCOpenAIPlatform.Instance.CurrentSessionId = UserSessionId;

        await RefreshToken();

        ChatSession = new FENMERIO.TorsaTec.OpenAI.OpenAIChatSession(GCOpenAIPlatform.Instance, "gpt-4");
        ChatSession.Persona = SelectedPersona.Prompt;
        ChatSession.IsRemoveModelAnswer = false;
        HasAnyPromptFromUser = false;
        MatchGroups = new();
        // The session events reach the callbacks through null-conditional calls, so they may fire
        // while the callbacks are unassigned. The final StateHasChanged call has no such check.
        ChatSession.ChatPromptsChanged += () => StateHasChanged?.Invoke();
        ChatSession.StreamingResponseReceived += (resp) => StreamingUpdate?.Invoke(resp);
        StateHasChanged();
    }
    /// <summary>
    /// Distinct non-empty group names in alphabetical order. This is the list the group-selection
    /// prompt offers the model.
    /// </summary>
    public IEnumerable<string> Groups => BotKnowledgeList
        .Where(row => !string.IsNullOrEmpty(row.QuestionGroup)).Select(row => row.QuestionGroup).OrderBy(qg => qg).Distinct();
    /// <summary>
    /// Finalises the newest assistant message. Cited REF ids become sequential numbers linked to
    /// their sources, cited sources go into its References, and their groups or file names go into
    /// its Tags. Last throws if the chat has no assistant message.
    /// </summary>
    private OpenAIChatMessage ProcessLastResponse()
    {
        // 1. Find Last Prompts
        var content = ChatSession.ChatPrompts
            .Last(m => m.Role == "assistant");

        // 3. Replace Action
        var index = 1;
        // Example: with sources REF-0, REF-1 and REF-2, an answer citing [id REF-2] and [id REF-0]
        // gives REF-0 the number 1 and REF-2 the number 2. The text then ends with [[2]](...) and
        // [[1]](...). REF-1 is not cited and gets no number.
        foreach (var knowledge in ChatSession.KnowledgeSources)
        {
            // Only sources whose REF id appears in the answer are renumbered and linked; an id
            // followed by another digit is a different id ("REF-1" is not inside "REF-10").
            var citation = new Regex($@"(id )?{Regex.Escape(knowledge.InternalId ?? "")}(?!\d)");
            if (knowledge.InternalId != null && citation.IsMatch(content.Content))
            {
                var id = index;
                // "id REF-3" or a bare "REF-3" becomes the citation number, then "[1]" becomes a
                // markdown link that calls back into .NET with the SourceId.
                // Citation numbers follow KnowledgeSources order, not REF numbers.
                content.Content = citation.Replace(content.Content, id.ToString())
                    .Replace($"[{id}]", $"[[{id}]](#callDotNet/ReferenceClick/{knowledge.SourceId})");

                content.References.Add(knowledge);
                if (knowledge.OriginObject is BrownieKnowledgeEntry kinfo)
                {
                    content.Tags.Add(kinfo.QuestionGroup);
                }
                if (knowledge.OriginObject is FileMatchResult fileInfo)
                {
                    content.Tags.Add(fileInfo.Document.DocFileName);
                }

                ++index;
            }
        }

        // Duplicate tags are removed before they become MatchGroups, which SubmitPromptInternal
        // writes into the feedback context.
        content.Tags = content.Tags.Distinct().ToList();
        MatchGroups = content.Tags;

        return content;
    }
    /// <summary>
    /// Removes each knowledge system message whose id is not in the References of any assistant
    /// message, so only knowledge that some answer cited stays in the context. KnowledgeSources is
    /// left as it is, so FindMatch and the merge methods still treat removed sources as already
    /// used.
    /// </summary>
    private void CleanupSession()
    {
        // 4. Remove All Knowledge Not Using IN
        var lastKnowledgeUsed = ChatSession.ChatPrompts.Where(p => p.Role == "assistant").SelectMany(p => p.References).Select(k => k.InternalId);
        // The index steps back after RemoveAt so that the message moving into the freed slot is
        // not skipped.
        for (int i = 0; i < ChatSession.ChatPrompts.Count; i++)
        {
            var message = ChatSession.ChatPrompts[i];
            if (message.CustomType != "knowledge")
            {
                continue;
            }

            if (lastKnowledgeUsed.Any(id => id == message.CustomId))
            {
                continue;
            }
            ChatSession.ChatPrompts.RemoveAt(i);
            --i;
        }
    }
    /// <summary>
    /// Adds the text as a system message marked verboselog and excluded from context, and keeps it
    /// as LatestVerboseLog for display.
    /// </summary>
    private void VerboseLog(string log)
    {
        ChatSession.ChatPrompts.Add(new OpenAIChatMessage() { Content = log, Role = "system", CustomType = "verboselog", IsExcludedFromContext = true });
        LatestVerboseLog = log;
        StateHasChanged();
    }
    private record SummaryCheck(bool summary, bool summarize_from_conversation)
    {
    }
    /// <summary>
    /// Default persona text. It tells the model to answer from the &lt;knowledge&gt; messages that
    /// the merge methods insert.
    /// </summary>
    public const string PROMPT_DEFAULT_PERSONA = @"Assistant is a professional and friendly customer support chatbot.
System is providing <knowledge> from internal company knowledge base.
User is an employee of the company.
Assistant must refer to <knowledge> provided by system to answer user question.
Be concise and only answer the user question.";
    /// <summary>
    /// ProcessLastResponse finds and renumbers citations in the [id REF-n] format asked for here,
    /// so the two must change together.
    /// </summary>
    public const string PROMPT_PERSONA_SUFFIX = @"If Assistant does not know the answer, assistant must answer: 'I don't know'.
If <knowledge> contains content in bracket, such as [Person Name <AA-BB-CC/0123>] - retain that format.
At the end of assistant answer, cite all knowledge ids used in this format: [id REF-1], [id REF-2]...";
    // Check if user is asking for summary
    private const string PROMPT_CHECK_IS_SUMMARY = @"User Prompt is:
{{user_question}}

Assistant is determining how to best help user.

Respond in this format
{
     ""summary"" : (true: if user prompt is about asking assistant to perform summarization tasks or prepare documents, false if otherwise),
     ""summarize_from_conversation"" : (true if user prompt is asking assistant to get information to perform summarization or prepare document task from current conversation with assistant)
}";
    private async Task<SummaryCheck> CheckIfAskingForSummary(string question)
    {
        var result = await GenAI.Prompt("gpt-4o-mini", PROMPT_CHECK_IS_SUMMARY,
            new
            {
                user_question = question
            }, new OpenAIHyperParameter(1000, 0));

        try
        {
            return Newtonsoft.Json.Linq.JObject.Parse(result).ToObject<SummaryCheck>();
        }
        catch (JsonReaderException err)
        {
            SentrySdk.AddBreadcrumb("Determining user question", data: Util.GetDict(new
            {
                UserQuestion = question,
                AiAnswer = result
            }));
            SentrySdk.CaptureException(new Exception($"AI is Confused", err));
            throw new($" AI is confused by your query, please try again.");
        }
    }
    private async Task PerformSummary(string instruction, EmbeddedDocument doc)
    {
        // 0. Check if it already added
        var summaryKey = $"summary-{doc.DocFileName}";
        if (ChatSession.KnowledgeSources.Any(k => k.InternalId == summaryKey))
        {
            return;
        }

        // 1. Check Document Size
        var tokenCount = 0;
        await Task.Run(() =>
        {
            tokenCount = doc.Embeddings.Select(e => GenAI.CountTokens(e.Chunk)).Sum();
        });
        if (tokenCount > 125000)
        {
            ChatSession.ChatPrompts.Add(new OpenAIChatMessage() { Role = "system", Content = $"Your selection is too long for AI to process.", IsExcludedFromContext = true });
            return;
        }
        else if (tokenCount > 10000)
        {
            double costEst = (tokenCount * 0.75) / 275.0; // GPT-4o-mini roughlt 1 THB per 275 tokens, assume 25% prompt context, 50% human request/75% system prompts
            ChatSession.ChatPrompts.Add(new OpenAIChatMessage() { Role = "system", Content = $"DANGER: Your selection is very long and the AI may not give accurate answer or chose to omit key information. Moreover, AI lacks 'common-sense' and may not pick what would be normally considered 'right information' to be included in summary.", RenderedContent = "<b class=\"text-danger\">DANGER:</b> Your selection is very long and the AI may not give accurate answer or chose to omit key information. Moreover, AI lacks 'common-sense' and may not pick what would be normally considered 'right information' to be included in summary.", IsExcludedFromContext = true});
        }

        var newMessage = new OpenAIChatMessage() { Role = "assistant", Content = string.Empty, IsStreaming = true };
        ChatSession.ChatPrompts.Add(newMessage);
        StateHasChanged?.Invoke();

        // 2. Get All Texts
        var allText = string.Join("", doc.Embeddings.Select(e => e.Chunk));
        newMessage.IsStreaming = false;


        ChatSession.KnowledgeSources.Add(new KnowledgeSource()
        {
            Certainty = 1,
            InternalId = $"summary-{doc.DocFileName}",
            SourceId = $"summary-{doc.DocFileName}",
            SourceEmbeddingChunkContentKey = $"summary-{doc.DocFileName}",
            SourcePage = 1,
            Knowledge = allText,
            KnowledgeSummary = newMessage.Content,
            SourceDocument = JObject.FromObject(new { url = doc.Url, filename = doc.DocFileName, file = doc.DocFileName, page = 1 }),
            SourceScope = doc.Url,
            Index = ChatSession.KnowledgeSources.Count
        });

        StateHasChanged?.Invoke();
    }
    /// <summary>
    /// Wraps one prompt in the busy flag. LatestMatchResult is reset first so that a prompt without
    /// knowledge rows shows no old match. The finally block clears IsBusy and refreshes even when
    /// the pipeline throws.
    /// </summary>
    public async Task SubmitPrompt(string prompt)
    {
        LatestMatchResult = new MatchResult();
        IsBusy = true;
        StateHasChanged();
        try
        {            
            await SubmitPromptInternal(prompt);
        }
        finally
        {
            IsBusy = false;
            StateHasChanged();
        }
    }
    #endregion
    #region Admin Task Method
    /// <summary>
    /// Runs the answer pipeline for one prompt: record it, clarify it against earlier questions,
    /// gather knowledge from rows and documents, check size limits, call the model, then renumber
    /// citations and prune uncited knowledge. Each early return adds an assistant message saying
    /// why no answer was given.
    /// </summary>
    private async Task SubmitPromptInternal(string prompt)
    {
        // The persona is applied only when the session has not yet begun.
        if (!ChatSession.IsSessionBegan)
        {
            ChatSession.Persona = this.SelectedPersona.Prompt;
            ChatSession.BeginSession();
        }

        await RefreshToken();

        // The persona's FinalPrompt template gets the raw question as user_question. The rendered
        // text is passed to AddNewUserPrompt together with the prompt.
        var finalPrompt = PromptTemplateUtil.RunHandlebars(this.SelectedPersona.FinalPrompt, new
        {
            user_question = prompt
        });

        // 1. Add Prompt
        ChatSession.AddNewUserPrompt(prompt, finalPrompt);
        HasAnyPromptFromUser = true;
        StateHasChanged();
        var originalQuestion = prompt;
        int thaiCharCount = prompt.Count(c => c >= 0x0E01 && c <= 0x0EFF);
        int totalCharCount = prompt.Count();

        VerboseLog($"กำลังตรวจสอบคำถาม");

        // 1. Collect User Question
        var prevQuestions = ChatSession.ChatPrompts.Where(p => p.Role == "user").Select(m => m.RewrittenContent == null ? m.Content : m.RewrittenContent);
        var clarifiedQuestion = originalQuestion;
        // Clarification runs only when there are two or more user messages. The reply replaces the
        // question unless it is exactly 'No'.
        if (prevQuestions.Count() >= 2)
        {
            VerboseLog($"กำลังทำความเข้าใจคำถาม '{originalQuestion}' โดยอ้างอิงจากคำถามที่ผ่านมา");
            var clarifyQuestion = await ClarifyQuestion(prevQuestions, originalQuestion);
            if (clarifyQuestion != "No")
            {
                clarifiedQuestion = clarifyQuestion;
            }
            VerboseLog($"คำถามที่เข้าใจ คือ '{clarifiedQuestion}'");
        }

        List<KnowledgeSource> newKnowledges = new();
        // Rows are matched only when the bot has knowledge rows. MergeKnowledge adds the entries
        // it keeps to the session.
        if (BotKnowledgeList.Count > 0)
        {
            VerboseLog($"กำลังค้นหาข้อมูล เพื่อตอบคำถาม: {clarifiedQuestion}");

            BrownieBotInstance.MatchResult matchingKnowledges = await FindMatch(clarifiedQuestion);
            LatestMatchResult = matchingKnowledges;
            StateHasChanged();
            newKnowledges.AddRange(await MergeKnowledge(matchingKnowledges.MatchingEntries, clarifiedQuestion));
            VerboseLog($"พบข้อมูลทั้งหมด {newKnowledges.Count} รายการ");
        }

        // 2. Match Documents
        if (BotDocuments.Count > 0)
        {
            // One query embedding is computed per prompt and reused for every document.
            var queryEmbedding = await GetQueryEmbedding(clarifiedQuestion);
            List<FileMatchResult> resultsFromPDF = new();

            foreach (var document in BotDocuments)
            {
                VerboseLog($"กำลังค้นหาข้อมูลจากไฟล์ {document.DocFileName} เพื่อตอบคำถาม: {clarifiedQuestion}");
                // FindMatchFromFile returns an empty list for a document with no embeddings.
                var matchFromDocs = await FindMatchFromFile(document, queryEmbedding);
                VerboseLog($"พบข้อมูลจากไฟล์ทั้งหมด {matchFromDocs.Count} รายการ");

                // With Flag_MergePDF, pages from all documents are pooled and filtered together
                // below. Otherwise each document's pages are merged as soon as they are found.
                if (BotSettings.Flag_MergePDF)
                {
                    resultsFromPDF.AddRange(matchFromDocs);
                }
                else
                {
                    newKnowledges.AddRange(await MergeKnowledgeFromFileMatch(matchFromDocs, clarifiedQuestion));
                }
            }

            // Merge All PDF
            if (BotSettings.Flag_MergePDF)
            {
                // Keeps a quarter of all matched pages rounded up, capped at 10, so with 1 to 4
                // pages one merged page is kept.
                int limitedPDFCount = (int)Math.Min(Math.Ceiling(0.25 * resultsFromPDF.Count), 10);
                // The threshold drops by 0.05 until at least half the kept count (at most 5) of
                // pages reach it. Example: 12 matched pages give a limit of 3 and a target of 2,
                // so the threshold falls from 0.85 until two pages qualify. With no matched pages
                // both values are 0 and the loop does not run.
                double targetThreshold = 0.85;
                double groupTargetCut = Math.Min(Math.Ceiling(limitedPDFCount * 0.5), 5);
                while(resultsFromPDF.Where(v => v.Certainty >= targetThreshold).Count() < groupTargetCut)
                {
                    targetThreshold -= 0.05;
                }
                var limitedPDFMatch = resultsFromPDF.Where(v => v.Certainty >= targetThreshold).OrderByDescending(v => v.Certainty).Take(limitedPDFCount).ToList();
                newKnowledges.AddRange(await MergeKnowledgeFromFileMatch(limitedPDFMatch, clarifiedQuestion));
            }
        }
        VerboseLog($"พบข้อมูลอ้างอิงทั้งหมด {newKnowledges.Count} รายการ");

        // This checks every source in the session, not only this prompt's. A follow-up with no new
        // matches therefore still reaches the model when earlier knowledge exists.
        if (ChatSession.KnowledgeSources.Count == 0)
        {
            ChatSession.ChatPrompts.Add(new OpenAIChatMessage() { Content = $"We don't have enough information to answer your latest question, sorry.", Role = "assistant", IsExcludedFromContext = true });
            VerboseLog("ไม่สามารถตอบคำถามได้ จบขั้นตอน กำลังรอคำถามต่อไป");
            return;
        }

        // All session knowledge is counted, and above 100,000 tokens the prompt stops. A4 pages
        // are estimated at 600 tokens each, e.g. 60,000 tokens shows as 100.0 pages.
        var totalToken = GenAI.CountTokens(string.Join("\n", ChatSession.KnowledgeSources.Select(s => s.Knowledge)));
        var totalA4Page = totalToken / 600.0;
        if (totalToken > 100000)
        {
            ChatSession.ChatPrompts.Add(new OpenAIChatMessage() { Content = $"The reference to be included is too long ({totalToken:0,0} tokens! - about {totalA4Page:0.0} A4 pages), please notify bot owner to change bot settings.", Role = "assistant", IsExcludedFromContext = true });
            VerboseLog("ไม่สามารถตอบคำถามได้ เพราะข้อมูลอ้างอิงมีมากเกินไป จบขั้นตอน กำลังรอคำถามต่อไป");
            return;
        }

        VerboseLog($"AI กำลังประมวลคำตอบ, ปริมาณข้อมูลอ้างอิง ประมาณ: {totalA4Page:0.0} หน้า A4");
        // 3. Call OpenAI
        await ChatSession.InvokeAI(OpenAIHyperParameter);
        
        VerboseLog("จบขั้นตอน กำลังรอคำถามต่อไป");
        // ProcessLastResponse must run before CleanupSession, because CleanupSession keeps only
        // the knowledge listed in the References that ProcessLastResponse fills. The feedback
        // context gets the cited groups joined with commas.
        ProcessLastResponse().CustomFeedbackContext = JObject.FromObject(new
        {
            groups = string.Join(",", MatchGroups),
        }).ToString();


        CleanupSession();
    }
    /// <summary>
    /// Asks the model whether the new question follows the earlier ones and, if it does, for a
    /// rewritten question. Every 'Assistant:' in the reply is removed and the result is trimmed. An
    /// empty question list returns the new question unchanged.
    /// </summary>
    private async Task<string> ClarifyQuestion(IEnumerable<string> questions, string newQuestion)
    {
        if (questions.Count() == 0)
        {
            return newQuestion;
        }
        // Combine Prev Questions
        StringBuilder questionBuilder = new();
        questionBuilder.AppendLine("Previous Questions:");
        foreach (var prevQuestion in questions)
        {
            questionBuilder.AppendLine($"- {prevQuestion}");
        }

        // Only the {newquestion} placeholder is filled. The few-shot examples show the expected
        // reply: either a rewritten question or 'No'.
        questionBuilder.AppendLine("""
New Question:
- {newquestion}

Your task is to Consider previous questions and determine if new Question is a follow up question of same topic then rewrite new question to capture true intent of this series of questions.
If New questions is not related to previous questions, just write: 'No'

==Example 1==
Previous Questions:
- How much I can get for child tuition fee
- How much can I reimburse for Car Insurance

New Question:
- Who I should send documents to.

A: Who I should send documents to if I want to reimburse for Car Insurance?

==Example 2==
Previous Questions:
- How much I can get for child tuition fee
- Who I should send documents to.

New Question:
- How much can I reimburse for Car Insurance

A: No

==Example 3==
Previous Questions:
- How much I can get for child tuition fee
- Who I should send documents to.
- My kids is 6 years old, can I reimburse?

New Question:
- Is this policy apply to foster kids?

A: Can I reimburse tuition fee for my kids if they are adopted?

==Example 4==
Previous Questions:
- OT

New Question:
- Who to send document?

A: Who to send OT document to?

==End of Examples==

Answer directly without preamble.

""".Replace("{newquestion}", newQuestion));

        string prompt = questionBuilder.ToString();
        // The rewrite uses temperature 0 and at most 500 tokens.
        var fixedUserPrompt = await GCOpenAIPlatform.Instance.GetGPT4Response(prompt, new OpenAIHyperParameter() { Temperature = 0, MaxTokens = 500 });

        return fixedUserPrompt.Replace("Assistant:", "").Trim();
    }
    /// <summary>
    /// Reloads all knowledge rows of this bot on a worker thread, from the table whose SAS URL came
    /// from InitilizeSettings. Rows are published in batches of 25 with a refresh after each batch.
    /// Duplicates are then removed and the RowKey lookup is rebuilt.
    /// </summary>
    public Task ReadBotData()
    {
        return Task.Run(async () =>
        {
            BotKnowledgeList.Clear();
                        
            TableClient client = new TableClient(new Uri(_BotInfo["sasUrl"].ToString()));

            // Only rows whose PartitionKey equals the bot name are read. RowKeys are unique within
            // one Azure Tables partition, so the lookup built below has no key clash.
            var data = client.QueryAsync<BrownieKnowledgeEntry>(TableClient.CreateQueryFilter($"PartitionKey eq {Name}"));
            var buffer = new List<BrownieKnowledgeEntry>(25);
            await foreach (var row in data)
            {
                FixBotData(row);
                buffer.Add(row);
                row.IsDirty = false;

                if (buffer.Count == 25)
                {
                    BotKnowledgeList.AddRange(buffer);
                    buffer = new List<BrownieKnowledgeEntry>(25);
                    StateHasChanged();
                }
            }

            // Adds the last partial batch, which may be empty.
            BotKnowledgeList.AddRange(buffer);

            FixDuplicate();
            BotKnowledgeLookup = BotKnowledgeList.ToDictionary(k => k.RowKey);
            StateHasChanged();
        });
    }
    /// <summary>
    /// Normalises a row in memory. A missing RefId gets a year-month prefix from Timestamp plus
    /// part of a new GUID. Rows lacking a question or answer are disabled. The first URL in the
    /// answer is moved into Url.
    /// </summary>
    private BrownieKnowledgeEntry FixBotData(BrownieKnowledgeEntry input)
    {
        if (string.IsNullOrEmpty(input.RefId))
        {
            // Substring(28) of the 36-character GUID string keeps its last 8 characters.
            input.RefId = $"{input.Timestamp.Value.ToString("yyyyMM-")}{Guid.NewGuid().ToString().Substring(28)}";
        }

        // Disabled rows return before URL extraction, and FindMatch later excludes them.
        if (string.IsNullOrEmpty(input.Answer) || string.IsNullOrEmpty(input.Question))
        {
            input.IsDisabled = true;
            return input;
        }

        var match = _MatchUrl.Match(input.Answer);
        if (match.Success)
        {
            // Replace removes every occurrence of that URL text from the answer, not only the
            // first match.
            input.Answer = input.Answer.Replace(match.Value, "");
            input.Url = match.Value;
        }

        return input;
    }
    /// <summary>
    /// The groups are built with ToList before any removal, so removing rows from BotKnowledgeList
    /// inside the loop does not disturb the enumeration.
    /// </summary>
    private void FixDuplicate()
    {
        // Entries sharing a trimmed question keep only the newest by Timestamp; entries without a
        // question are left as FixBotData disabled them.
        foreach (var duplicateQuestionGroup in BotKnowledgeList.Where(k => k.Question != null).GroupBy(k => k.Question.Trim()).ToList())
        {
            if (duplicateQuestionGroup.Count() == 1)
            {
                continue;
            }
            // Keep only newest
            foreach (var fix in duplicateQuestionGroup.OrderByDescending(k => k.Timestamp).Skip(1))
            {
                BotKnowledgeList.Remove(fix);
            }
        }
    }
    #endregion
    /// <summary>
    /// Creates an instance for the named bot and awaits its settings. The workspace, rows and
    /// documents are loaded by later calls.
    /// </summary>
    public static async Task<BrownieBotInstance> GetBot(string bot)
    {
        BrownieBotInstance toReturn = new BrownieBotInstance();
        toReturn.Name = bot;
        await toReturn.InitilizeSettings();

        return toReturn;
    }
    /// <summary>
    /// Reads the bot record from the gateway and validates its settings. It copies the token limit
    /// and temperature into the hyperparameters and picks the first persona. The icon is resolved
    /// only if BotWorkspace is already set, which GetBot does not do before this call.
    /// </summary>
    public async Task InitilizeSettings()
    {
        var botInfo = (await AskMeXGateKeeperClient.Instance.Get("/api/askmegatekeeper_botnoy_read?bot=" + this.Name, AppId, UserSessionId));
        var botSettings = botInfo["settings"] as JObject;
        this.BotSettings = botSettings.ToObject<BrownieSettings>();
        BotSettings.EnsuresSettingsValid();

        if (BotWorkspace != null)
        {
            var hasIcon = await BotWorkspace.CheckFileExists("icon.webp");
            if (hasIcon)
            {
                BotSettings.Icon = BotWorkspace.GetFullUrl("icon.webp");
            }
            else
            {
                BotSettings.Icon = $"{AskMeXGateKeeperClient.Instance.ConfigContainer}/appimages/icon-brownie.png";
            }
        }

        _BotInfo = botInfo;
        OpenAIHyperParameter.MaxTokens = BotSettings.HyperParameter_MaxTokens;
        OpenAIHyperParameter.Temperature = BotSettings.HyperParameter_Temperature;

        SelectedPersona = BotSettings.Prompt_PersonaList[0];
    }
    #region Find Match
    /// <summary>
    /// Chooses candidate rows for a question in two stages. The model names likely groups (unless
    /// Flag_MatchAll is set), then rows in those groups are scored against an embedding of a story
    /// generated about the question. Rows already used as session sources, disabled rows and rows
    /// without a vector are never candidates.
    /// </summary>
    public async Task<MatchResult> FindMatch(string question)
    {
        var toReturn = new MatchResult() { MatchingGroups = new List<string>() };

        await RefreshToken();

        var prompt = @"These are groups:
{{#each groups}}
- {{this}}
{{/each}}

Assistant must determine groups which should contain answer to: '{{question}}'.
List group which should contain answer to: '{{question}}', start with most proable to least probable group in this format:
- group 1
- group 2
..
- group {{max}}...

It is not necessary to list {{max}} groups if there are less than {{max}} matching groups.
If there is no group that should contain answer to '{{question}}', respond 'None'.

";
        var sessionKnowledge = ChatSession.KnowledgeSources.Select(k => k.SourceId).ToHashSet();
        if (!BotSettings.Flag_MatchAll)
        {
            var response = await GenAI.Prompt("gpt-4o-mini", prompt, new { groups = Groups.ToList(), question = question, max = MaxMatchingGroup });

            // Each non-empty reply line, stripped of dashes, asterisks and spaces, is taken as a
            // group name. A line that names no existing group matches no rows.
            foreach (var line in response.Split("\n", StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    var group = line.Trim(new[] { '-', '*', ' ' });
                    toReturn.MatchingGroups.Add(group);
                    GCOpenAIPlatform.Instance.TrackBrownieGroupMapping(question, Name, group);
                }
                catch (Exception) { }
            }

            VerboseLog($"กลุ่มที่คาดว่ามีคำตอบ: {string.Join(',', toReturn.MatchingGroups)}");
        }
        else
        {
            VerboseLog("แอดมินตั้งค่าให้ทำการค้นหาจากทุกกลุ่ม โดยไม่จัดกลุ่มคำถามก่อน");
        }

        // 3. Get List
        var allKnowledge = BotKnowledgeList.Where(row => !row.IsDisabled && !sessionKnowledge.Contains(row.RowKey) && (BotSettings.Flag_MatchAll || toReturn.MatchingGroups.Contains(row.QuestionGroup)) && row.VectorBase64 != null).ToList();

        // With few candidates the embedding call is skipped. Every row in BotKnowledgeList, not
        // only the candidates, gets a score of 0.8, and all candidates are returned in list order.
        if (allKnowledge.Count <= SmallGroupThreshold)
        {
            VerboseLog($"เนื่องจากข้อมูลมีจำนวนน้อย (ไม่เกิน {SmallGroupThreshold}) ระบบข้ามขั้นตอน Vector Matching");
            foreach (var row in BotKnowledgeList)
            {
                row.LastCompareScore = 0.8;
            }

            toReturn.MatchingEntries = allKnowledge;
            return toReturn;
        }

        // Scores are cleared on every row so that rows outside this candidate set carry no score
        // from an earlier question.
        foreach (var row in BotKnowledgeList)
        {
            row.LastCompareScore = null;
        }

        // The embedding comes from a short English story generated about the question, not from
        // the question text itself.
        var queryEmbedding = await GenAI.EmbeddingsGenerative(@"<question>{{question}}</question>
Carefully consider <question> and Generate a fictional story about <question> in 10 sentences using English.
Do not start with ""Once upon a time"".
Retain all jargons and abbreviations in the <question>.
", new { question = question });
        await Task.Run(queryEmbedding.Decompress);

        double[] vector = queryEmbedding.Embeddings;
        double? magnitude = queryEmbedding.EmbeddingsMagnitude;

        await Parallel.ForEachAsync(allKnowledge, new ParallelOptions() {
            MaxDegreeOfParallelism = 4
        }, async (row, canceller) => {
            row.LastCompareScore = null;
            row.CosineSimilarity(vector, magnitude.Value);
            // Rows get a bonus of (3 - rank) / 3 * 0.1 based on their group's rank in the model's
            // list: first +0.067, second +0.033, third 0, fourth -0.033. A group not in the list
            // has rank 0 and gets +0.1; with Flag_MatchAll that applies to every row.
            var groupScore = toReturn.MatchingGroups.IndexOf(row.QuestionGroup) + 1;
            var boost = 3 - (groupScore);

            row.LastCompareScore = row.LastCompareScore + (boost / 3.0) * 0.1;
        });

        // Returns the top MatchMinimumCandidates rows by boosted score. Null scores sort last.
        toReturn.MatchingEntries = allKnowledge.OrderByDescending(row => row.LastCompareScore).Take(MatchMinimumCandidates).ToList();
        return toReturn;
    }
    /// <summary>
    /// Has the model describe the question in English in up to ten sentences, then embeds that
    /// description. SubmitPromptInternal uses the result for every document.
    /// </summary>
    public async Task<FENMERIO.TorsaTec.Core.EmbeddingsChunk> GetQueryEmbedding(string question)
    {
        await RefreshToken();
        var splitterPrompt = "{{question}}\n\n## From this question. Take a deep breath to consider the content and describe the content using english, keep it within 10 sentences.}";
        return await GenAI.Embeddings(await GenAI.Prompt("gpt-4o-mini", splitterPrompt, new { question }), null);
    }
    /// <summary>
    /// Scores each page of one document against the query. Flag_UseAllPDFPages returns all pages at
    /// 0.8. Otherwise the result count is limited and a similarity threshold is lowered until
    /// enough pages qualify.
    /// </summary>
    public async Task<List<FileMatchResult>> FindMatchFromFile(EmbeddedDocument doc, EmbeddingsChunk queryEmbedding, string originalText = null, int maxResult = 10, double matchThreshold = 0.85)
    {
        if (doc.Embeddings.Count == 0)
        {
            return new List<FileMatchResult>();
        }

        if (BotSettings.Flag_UseAllPDFPages)
        {
            return doc.Embeddings.Select(emb => new FileMatchResult() { Certainty = 0.8, Document = doc, Chunk = emb }).ToList();
        }

        // A document of up to 10 pages may return all of them; larger documents are capped at a
        // quarter of their pages. Example: 30 pages with maxResult 10 gives 7, while 40 pages
        // keeps 10.
        if (doc.Embeddings.Count <= 10)
        {
            maxResult = doc.Embeddings.Count;
        }
        else if (maxResult > 0.25 * doc.Embeddings.Count)
        {
            maxResult = (int)(0.25 * doc.Embeddings.Count);
        }

        // The ConcurrentBag accepts the parallel adds but keeps no order; the final sort orders
        // the results by certainty.
        var results = new ConcurrentBag<FileMatchResult>();
        await Parallel.ForEachAsync(doc.Embeddings, new ParallelOptions()
        {
            MaxDegreeOfParallelism = 4
        }, (docEmbeddings, canceller) => {
            var cosTheta = queryEmbedding.CosineSimilarity(docEmbeddings);

            results.Add(new FileMatchResult()
            {
                Certainty = cosTheta,
                Document = doc,
                Chunk = docEmbeddings
            });

            return ValueTask.CompletedTask;
        });

        if (results.Any())
        {
            VerboseLog($"กำลังค้นหาจาก PDF Knowledge");
        }

        double targetThreshold = matchThreshold;
        // Starting at matchThreshold, the threshold drops by 0.05 until half the pages, rounded
        // up, reach it; e.g. 30 pages need 15. With 4 or fewer pages the target is under 3, and
        // every page with non-negative similarity passes.
        double groupTargetCut = Math.Ceiling(results.Count * 0.5);
        if (groupTargetCut >= 3)
        {
            while (results.Where(v => v.Certainty >= targetThreshold).Count() < groupTargetCut)
            {
                targetThreshold -= 0.05;
            }
        }
        else
        {
            // Use all result since search is already tend to fail
            targetThreshold = 0;
        }

        return results.Where(v => v.Certainty >= targetThreshold).OrderByDescending(v => v.Certainty).Take(maxResult).ToList();
    }
    /// <summary>
    /// Turns matched rows into knowledge sources. With Flag_DontClassify, every row not already a
    /// session source is used. Otherwise rows are checked in parallel, optionally rated by the
    /// model for relevance, and dropped when rated 0. All kept sources get the next REF ids and are
    /// inserted as knowledge messages.
    /// </summary>
    private async Task<List<KnowledgeSource>> MergeKnowledge(List<BrownieKnowledgeEntry> matchingKnowledges, string question, int maxUsefulKnowledge = 3, double highCertaintyThreshold = 0.9, int maxHighCertaintyThreshold = 2)
    {
        ConcurrentBag<KnowledgeSource> newKnowledges = new();

        if (BotSettings.Flag_DontClassify)
        {
            VerboseLog("แอดมิน กำหนดให้ใช้ความรู้ที่พบทั้งหมด โดยไม่กรองความเกี่ยวข้อง");
            foreach (var faq in matchingKnowledges)
            {
                // Duplicated
                if (ChatSession.KnowledgeSources.Any(existing => existing.SourceId == faq.RowKey))
                {
                    continue;
                }

                var knowledge = new KnowledgeSource();
                knowledge.Knowledge = $"{faq.Question}? : {faq.Answer}";
                knowledge.SourceId = faq.RowKey;
                knowledge.Certainty = faq.LastCompareScore.GetValueOrDefault();
                knowledge.Usefulness = 1;
                knowledge.OriginObject = faq;
                newKnowledges.Add(knowledge);
            }
        }
        else
        {
            var locker = new object();
            bool isOneGroup = matchingKnowledges.DistinctBy(qa => qa.QuestionGroup).Count() == 1;
            bool isSmall = matchingKnowledges.Count <= SmallGroupThreshold;

            await Parallel.ForEachAsync(matchingKnowledges, async (faq, canceller) =>
            {
                // Duplicated
                if (ChatSession.KnowledgeSources.Any(existing => existing.SourceId == faq.RowKey))
                {
                    return;
                }

                var knowledge = new KnowledgeSource();
                knowledge.Knowledge = $"{faq.Question}? : {faq.Answer}";

                // These limits are checked under the lock before classifying. Adding stops once
                // more than MatchMinimumCandidates sources are kept, or maxUsefulKnowledge have
                // usefulness 2 or more, or maxHighCertaintyThreshold have certainty at or above
                // highCertaintyThreshold.
                lock (locker)
                {
                    if (newKnowledges.Count > MatchMinimumCandidates)
                    {
                        return;
                    }
                    if (newKnowledges.Count(existing => existing.Usefulness >= 2) >= maxUsefulKnowledge ||
                        newKnowledges.Count(existing => existing.Certainty >= highCertaintyThreshold) >= maxHighCertaintyThreshold)
                    {
                        return;
                    }
                    VerboseLog($"กำลังตรวจสอบความเกี่ยวข้อง ของความรู้ {knowledge.Knowledge}");
                }

                // Classification is skipped when all rows share one group or there are at most
                // SmallGroupThreshold of them. Such rows count as usefulness 1.
                if (isOneGroup || isSmall || BotSettings.Flag_DontClassify)
                {
                    // Skip Checking
                    knowledge.Usefulness = 1;
                }
                else
                {
                    var ratio = await FENMERIO.TorsaTec.GenAI.Classify(knowledge.Knowledge, new() { question });
                    knowledge.Rationale = ratio.Rationale;

                    // The classifier score is truncated to an int, and a result of 0 drops the
                    // row.
                    knowledge.Usefulness = (int)ratio.Score;
                }

                if (knowledge.Usefulness == 0)
                {
                    return;
                }

                knowledge.SourceId = faq.RowKey;
                knowledge.Certainty = faq.LastCompareScore.GetValueOrDefault();
                knowledge.OriginObject = faq;
                newKnowledges.Add(knowledge);
                GCOpenAIPlatform.Instance.TrackBrownieKnowledgeUsage(question, Name, faq.QuestionGroup, faq.RowKey);
            });
        }

        foreach (var k in newKnowledges)
        {
            // Each id follows the session's source count just before its add. With two sources
            // already present, the new ones become REF-2, REF-3 and so on.
            k.InternalId = $"REF-{ChatSession.KnowledgeSources.Count}";
            ChatSession.KnowledgeSources.Add(k);
            // Each message goes in at index 1, so a later insertion lands ahead of earlier ones.
            ChatSession.ChatPrompts.Insert(1, new() { Content = $"<knowledge id=\"{k.InternalId}\">{k.Knowledge}</knowledge>", Role = "system", CustomType = "knowledge", CustomId = k.InternalId });
        }

        StateHasChanged?.Invoke();

        return newKnowledges.ToList();
    }
    /// <summary>
    /// Performs the same merge as MergeKnowledge, but for document pages. The page's original
    /// content is the knowledge, its chunk text is the summary, and the chunk id is the SourceId
    /// used to skip pages already in the session.
    /// </summary>
    private async Task<List<KnowledgeSource>> MergeKnowledgeFromFileMatch(List<BrownieBotInstance.FileMatchResult> matchingknowledgePage, string question, int maxUsefulKnowledge = 3, double highCertaintyThreshold = 0.9, int maxHighCertaintyThreshold = 2)
    {
        ConcurrentBag<KnowledgeSource> newKnowledges = new();

        if (BotSettings.Flag_DontClassify)
        {
            VerboseLog("แอดมิน กำหนดให้ใช้ความรู้ที่พบทั้งหมด โดยไม่กรองความเกี่ยวข้อง");
            foreach (var m in matchingknowledgePage ?? new List<FileMatchResult>())
            {
                // Duplicated
                if (ChatSession.KnowledgeSources.Any(existing => existing.SourceId == m.Chunk.Id))
                {
                    continue;
                }

                var knowledge = new KnowledgeSource();
                knowledge.Knowledge = m.Chunk.OriginalContent;
                knowledge.KnowledgeSummary = m.Chunk.Chunk;
                knowledge.SourceId = m.Chunk.Id;
                knowledge.Certainty = m.Certainty;
                knowledge.Usefulness = 1;
                knowledge.OriginObject = m;
                newKnowledges.Add(knowledge);
            }
        }
        else
        {
            // Classification is skipped for SmallPDFMatchThreshold pages or fewer.
            bool isSmallPageMatch = matchingknowledgePage.Count <= SmallPDFMatchThreshold;

            await Parallel.ForEachAsync(matchingknowledgePage, async (m, canceller) =>
            {
                // Duplicated
                if (ChatSession.KnowledgeSources.Any(k => k.SourceId == m.Chunk.Id))
                {
                    return;
                }

                var k = new KnowledgeSource();

                k.Knowledge = m.Chunk.OriginalContent;
                k.KnowledgeSummary = m.Chunk.Chunk;

                lock (this)
                {
                    // Flag_UseAllPDFPages turns off the count and certainty limits, so every page
                    // that survives classification is kept.
                    if (!BotSettings.Flag_UseAllPDFPages)
                    {
                        if (newKnowledges.Count > MatchMinimumCandidates)
                        {
                            return;
                        }
                        if (newKnowledges.Where(k => k.Usefulness >= 2).Count() >= maxUsefulKnowledge ||
                            newKnowledges.Where(k => k.Certainty >= highCertaintyThreshold).Count() >= maxHighCertaintyThreshold)
                        {
                            return;
                        }
                    }
                    VerboseLog($"กำลังตรวจสอบความเกี่ยวข้อง ของความรู้จากไฟล์ {m.Document.DocFileName} หน้า {m.Chunk.ContentSourcePage}");
                }

                if (isSmallPageMatch || BotSettings.Flag_DontClassify)
                {
                    // Skip Checking
                    k.Usefulness = 1;
                }
                else
                {
                    // The chunk text is classified when present; otherwise the full page content
                    // is.
                    var ratio = await FENMERIO.TorsaTec.GenAI.Classify(k.KnowledgeSummary ?? k.Knowledge, new() { question });
                    k.Rationale = ratio.Rationale;

                    k.Usefulness = (int)ratio.Score;
                }

                if (k.Usefulness == 0)
                {
                    return;
                }

                k.SourceId = m.Chunk.Id;
                k.Certainty = m.Certainty;
                k.OriginObject = m;
                newKnowledges.Add(k);
                // Usage is tracked under the file name and a page label.
                GCOpenAIPlatform.Instance.TrackBrownieKnowledgeUsage(question, Name, m.Document.DocFileName, $"Page-{m.Chunk.ContentSourcePage}");
            });
        }

        foreach (var k in newKnowledges)
        {
            k.InternalId = $"REF-{ChatSession.KnowledgeSources.Count}";
            ChatSession.KnowledgeSources.Add(k);
            ChatSession.ChatPrompts.Insert(1, new() { Content = $"<knowledge id=\"{k.InternalId}\">{k.Knowledge}</knowledge>", Role = "system", CustomType = "knowledge", CustomId = k.InternalId });
        }

        StateHasChanged?.Invoke();

        return newKnowledges.ToList();
    }
    #endregion

    #region Document Read
    /// <summary>
    /// Loads a workspace's embedded documents into BotDocuments. With refresh, the blob list is
    /// read from the container and filtered to embedded-document names; otherwise the workspace's
    /// own list is used. All blobs are read in parallel, and only documents whose embedding has
    /// finished are kept.
    /// </summary>
    public async Task ReadBotDocument(ContainerInfo workspace, bool refresh)
    {
        var files = workspace.GetAvailableDocuments();
        if (refresh)
        {
            var client = workspace.GetContainerClient();
            var docs = new List<string>();
            await foreach (var item in client.GetBlobsAsync())
            {
                if (ContainerInfo.IsEmbededDocument(item.Name))
                {
                    docs.Add(item.Name);
                }
            }
            files = docs;
        }

        // The list is cleared before loading and stays empty until every read has finished. If any
        // read throws, it stays empty.
        BotDocuments.Clear();

        ConcurrentBag<EmbeddedDocument> allEmb = new ();
        await Task.WhenAll(files
            .Select(async (blobName) =>
            {
                var doc = await FENMERIO.TorsaTec.StorageUtil.GetJson<EmbeddedDocument>(workspace.GetContainerClient().GetBlobClient(blobName));
                // Each document gets a link back to its workspace.
                doc.Container = workspace;

                if (doc.IsEmbeddingCompleted)
                {
                    allEmb.Add(doc);
                }
            }));
        // Documents are added in the bag's order, not in blob-list order.
        BotDocuments.AddRange(allEmb);
    }
    #endregion
}
