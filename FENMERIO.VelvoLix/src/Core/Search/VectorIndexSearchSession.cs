/*
 * Runs a retrieval-augmented question-and-answer chat over a set of vector-indexed cubes.
 * PerformSearch works in four phases, each awaited in full before the next: it searches every cube
 * in Scopes in parallel, has a model score each hit from 0 to 3, summarises the best hits, then
 * streams an answer built only from them and turns its [n] citations into links. KnowledgeSources
 * collects the summarised sources across questions, and a source's position in that list is its
 * citation number. FollowupQuestion answers from the sources already gathered, without searching
 * again. Progress text goes to Messages and to a placeholder prompt, and OnStateChanged is raised
 * after each visible change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Newtonsoft.Json.Linq;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.Cube;
using FENMERIO.TorsaTec.OpenAI;
using FENMERIO.TorsaTec.OpenAI.Types;
using FENMERIO.TorsaTec.VectorSearch;
using System.Collections.Concurrent;
using System.Net.Http.Json;

namespace FENMERIO.VelvoLix.Core.Search
{
    /// <summary>
    /// Extends the base chat session: ChatPrompts holds the visible conversation, while the
    /// properties below hold search state that lasts across questions.
    /// </summary>
    public class VectorIndexSearchSession : OpenAIChatSession
    {
        /// <summary>
        /// Set to true at the end of each PerformSearch; while it is true, the next search first
        /// merges all earlier user questions with the new one.
        /// </summary>
        public bool IsAlreadyAnswered
        {
            get; set;
        } = false;
        /// <summary>
        /// Holds sources kept after summarising, across all questions. A source's index here is the
        /// id used in the final-answer prompt and read back by ProcessReferenceTag. Parallel
        /// writers go through MergeKnowledgeSource, which locks this list.
        /// </summary>
        public List<KnowledgeSource> KnowledgeSources
        {
            get; init;
        } = new List<KnowledgeSource>();
        /// <summary>
        /// Progress log, appended under a lock on the list itself.
        /// </summary>
        public List<string> Messages
        {
            get; init;
        } = new List<string>();

        /// <summary>
        /// Cubes searched by PerformSearch, and the lookup that turns a source's SourceScope into a
        /// link. Two cubes with the same Scope make ToDictionary throw in PerformSearch and
        /// ProcessReferenceTag.
        /// </summary>
        public List<CubeInfo> Scopes
        {
            get; set;
        } = new();

        public VectorIndexSearchSession() : this(GCOpenAIPlatform.Instance, "gpt-4")
        {
        }

        public VectorIndexSearchSession(GCOpenAIPlatform client, string deploymentId = null) : base(client, deploymentId)
        {
            // FollowupQuestion copies this persona into its temporary session.
            Persona = """
                Assistant is a professional chatbot designed to provide accurate and reliable information from a specific knowledge database.
                Assistant will only answer questions using <knowledge> provided by system.
                If assistant is unsure of an answer, you can say 'I don't know' or 'I'm not sure' but do not recommend user to seek information from somewhere else.
                Assistant will always prefix answer with phrase similar to 'According to documents found' or 'From the documents that I have seen'.
                Assistant will not use conversational tone when answering and directly answer the question without any introduction.
                Always include phrase reminding user that the answer was generated from references found from search which may not uncover all related knowledge.
                Always include phrase reminding user to check reference for accuracy.
                If the question is about work ethics, include phrase reminding user they can contact HR.
                If the question is about emergency situation or incident, include phrase reminding user to seek for help as we cannot route the calls for them.
                """;
            // The base constructor receives deploymentId as given, which may be null; this line
            // then sets DeploymentId to "gpt-4" in that case.
            DeploymentId = deploymentId ?? "gpt-4";
        }

        /// <summary>
        /// Raised once per search with the deduplicated hits, before skimming. Handlers get the
        /// live References list, so any change they make to it decides what is skimmed.
        /// </summary>
        public event Action<List<KnowledgeSource>> PreProcessKnowledge;

        private void AddMessage(string message)
        {
            // Cube searches, skimming and summarising report here from parallel tasks.
            lock (Messages)
            {
                Messages.Add(message);
            }
            OnStateChanged();
        }

        /// <summary>
        /// Sources are unique by SourceId. A second source with an existing id is ignored, and the
        /// first one kept. Summaries run in parallel, so the check and the add are one step.
        /// </summary>
        private void MergeKnowledgeSource(KnowledgeSource source)
        {
            lock (KnowledgeSources)
            {
                if (KnowledgeSources.Any(s => s.SourceId == source.SourceId))
                {
                    return;
                }
                KnowledgeSources.Add(source);
            }
        }

        /// <summary>
        /// Answers one question. Parallel loops within a phase share the session lists, which is
        /// why those lists are locked. Ends by setting IsAlreadyAnswered.
        /// </summary>
        public async Task PerformSearch(string question)
        {
            // Each search gets a fresh question id on the shared client, set before any platform
            // request in this method.
            Client.CurrentQuestionId = Guid.NewGuid().ToString();
            BeginSession();

            var questionMessage = new OpenAIChatMessage()
            {
                Role = "user",
                Content = question
            } ;

            // The placeholder carries progress text into the conversation, and its References
            // later hold the hits chosen for this question.
            var knowledgePlaceholder = new OpenAIChatMessage()
            {
                Role = "system",
                Content = "Looking",
                IsExcludedFromContext = true,
                CustomType = "knowledge-placeholder"
            };

            // Earlier user questions are read before the current one is added to ChatPrompts, so
            // the prompt lists only earlier ones. For example, "Leave policy?" then "And for
            // contractors?" should come back as one standalone question.
            if (IsAlreadyAnswered)
            {
                AddMessage("Rewriting question to keep in context...");
                var promptBuilder = new System.Text.StringBuilder();
                var previousQuestions = ChatPrompts.Where(p => p.Role == "user").Select(p => p.Content);
                promptBuilder.AppendLine("previous questions:");
                foreach (var previousQuestion in previousQuestions)
                {
                    promptBuilder.AppendLine(previousQuestion);
                }
                promptBuilder.AppendLine("");
                promptBuilder.AppendLine("current question:");
                promptBuilder.AppendLine(question);
                promptBuilder.AppendLine("");
                promptBuilder.Append("combine all previous questions and current question into one complete question. make it easy to understand.");

                var rewriteQuestionPrompt = promptBuilder.ToString();
                var chatResponse = await GCOpenAIPlatform.Instance.GetGPT35Response(rewriteQuestionPrompt, new OpenAIHyperParameter()
                {
                    MaxTokens = 256,
                    Temperature = 0.0,
                });
                // Content keeps the user's wording. The vector search and the final answer use
                // RewrittenContent, while skimming and usage tracking still use the raw question.
                questionMessage.RewrittenContent = chatResponse;
                questionMessage.CustomType = "custom-hide-from-ui";
                AddMessage($"New Question: {questionMessage.RewrittenContent}");
            }

            // Append Question to ChatPrompts
            ChatPrompts.Add(questionMessage);
            ChatPrompts.Add(knowledgePlaceholder);
            OnStateChanged();

            // This lambda updates both the placeholder text and the Messages log; AddMessage alone
            // updates only the log.
            Action<string> addMessage = (string message) =>
            {
                knowledgePlaceholder.Content = message;
                AddMessage(message);
            };

            addMessage($"Finding documents in {Scopes.Count} Cubes");
            var searchResult = new ConcurrentBag<KnowledgeSource>();
            // One task per cube. Math.Max keeps the degree at 1 or more, because ParallelOptions
            // rejects zero. With no Scopes the loop does nothing and References stays empty.
            await Parallel.ForEachAsync(Scopes, new ParallelOptions()
            {
                MaxDegreeOfParallelism = Math.Max(1, Scopes.Count)
            }, async (cube, canceller) =>
            {
                var searchQuestion = questionMessage.RewrittenContent ?? questionMessage.Content;
                var result = await GCOpenAIPlatform.Instance.VectorSearch(new VectorSearchRequest()
                {
                    Query = searchQuestion,
                    HitLimit = 5,
                    VectorK = 50,
                    Scope = cube.Scope
                });

                foreach (var matched in result)
                {
                    // Only sources already merged into the session are skipped here. The same
                    // reference returned by two cubes in this round is added twice to
                    // searchResult and kept once below.
                    if (!KnowledgeSources.Any(k => k.SourceId == matched.documentReference)) // Skip if already in session
                    {
                        // A match score of 0.2 gives a Certainty of 0.8, so a lower score is
                        // treated as a closer match.
                        var searchResultItem = new KnowledgeSource()
                        {
                            Certainty = 1 - matched.score,
                            SourceId = matched.documentReference,
                            Knowledge = matched.content,
                            SourceDocument = JObject.FromObject(matched),
                            SourceScope = cube.Scope
                        };
                        searchResult.Add(searchResultItem);
                    }
                }

                // result.Count counts every hit, including those skipped as already in the
                // session.
                addMessage($"Found {result.Count} items in {cube.Title}");

            });

            // DistinctBy keeps the first item per SourceId in the bag's enumeration order.
            // ConcurrentBag does not define that order, so which duplicate survives is not fixed.
            knowledgePlaceholder.References.AddRange(searchResult.DistinctBy(k => k.SourceId));

            // -------------------------------- Skimming ---------------------------------
            addMessage($"Processing Knowledge");
            PreProcessKnowledge?.Invoke(knowledgePlaceholder.References);
            var counter = 0;
            addMessage($"Skimming Document, {counter} of {knowledgePlaceholder.References.Count} completed");
            // At most four skim requests run at once.
            await Parallel.ForEachAsync(knowledgePlaceholder.References, new ParallelOptions()
            {
                MaxDegreeOfParallelism = 4
            }, async (knowledge, canceller) =>
            {
                knowledge.IsProcessing = true;
                knowledge.ProcessingMessage = "Skimming";
                OnStateChanged();
                var result = await GCOpenAIPlatform.Instance.GetGPT35InstructResponse($$"""
                <knowledge>{{knowledge.Knowledge}}</knowledge>
                <user_question>{{question}}</user_question>

                Respond in this JSON format only:
                {
                    "score": (0,1,2,3 where 3 means <knowledge> contains direct answers the question in <user_question>, 2 means <knowledge> does not contain direct answer to <user_question> but assistant can infer answer from it, 1 means <knowledge> is in scope of <user_question>, 0 means <knowledge> is out of scope of <user_question>),
                    "rationale": "(One sentence reason why assistant give score 0,1,2,3)"
                }
                """, new OpenAIHyperParameter()
                {
                    MaxTokens = 500,
                    Temperature = 0.0
                });

                // A reply that isn't JSON or lacks a numeric score is logged, and Usefulness keeps
                // its prior value; the item is still marked processed below.
                try
                {
                    var jobj = JObject.Parse(result);
                    knowledge.Usefulness = (int)jobj["score"];
                    knowledge.Rationale = (string)jobj["rationale"];
                }
                catch (Exception ex)
                {
                    AddMessage($"Error: {ex.Message}");
                }

                knowledge.ProcessingMessage = null;
                knowledge.IsProcessing = false;
                knowledge.IsProcessed = true;
                OnStateChanged();
                // Interlocked keeps the count exact while tasks finish at the same time.
                Interlocked.Increment(ref counter);
                addMessage($"Skimming Document, {counter} of {knowledgePlaceholder.References.Count} completed.");
            });

            // ------------------------------ SUMMARIZE KNOWLEDGE ------------------------------

            var usefulKnowledge = knowledgePlaceholder.References.Where(k => k.Usefulness >= 2).OrderByDescending(k => k.Usefulness);
            // Keeps scores 2 and 3, but only 3s if any exist. Scores [3,2,2,0] keep one item;
            // [2,2,1] keep both 2s. usefulKnowledge is a deferred query, so it is re-run over
            // References each time it is enumerated below.
            var isThereHighlyUsefuleKnowledge = usefulKnowledge.Count(k => k.Usefulness == 3) >= 1;
            if (isThereHighlyUsefuleKnowledge)
            {
                usefulKnowledge = knowledgePlaceholder.References.Where(k => k.Usefulness == 3).OrderByDescending(k => k.Usefulness);
            }

            

            var cubeIndex = Scopes.ToDictionary(s => s.Scope);
            // One container token serves every full-content download in this phase.
            var blobContainer = await GCOpenAIPlatform.Instance.GetSearchContainerSASToken();
            // At most five summaries run at once.
            await Parallel.ForEachAsync(usefulKnowledge, new ParallelOptions()
            {
                MaxDegreeOfParallelism = 5
            }, async (knowledge, canceller) =>
            {
                // Each reference's SourceScope was set from a cube in Scopes during the search.
                var cube = cubeIndex[knowledge.SourceScope];
                // SourceDocument should not be null
                if (cube.IsFullContentExternal)
                {
                    // this cube is enabled.
                    try
                    {
                        // If this fails, the error goes to Sentry and the summary goes ahead with
                        // the knowledge text as it stands.
                        await cube.PopulateFullContent(blobContainer, knowledge);
                    }
                    catch (Exception populateException)
                    {
                        Sentry.SentrySdk.AddBreadcrumb("Attempting to populate full content but failed.");
                        Sentry.SentrySdk.CaptureException(populateException);
                    }
                }

                var summarizePrompt = $$"""

                <knowledge>{{knowledge.Knowledge}}</knowledge>
                Take a deep breath, carefully consider <knowledge> and describe in 2 sentences.


                """;
                
                knowledge.IsProcessing = true;
                knowledge.ProcessingMessage = "Summarizing Knowledge";
                OnStateChanged();
                // This is the only call here at temperature 1.0; the others use 0.
                knowledge.KnowledgeSummary = await GCOpenAIPlatform.Instance.GetGPT35InstructResponse(summarizePrompt, new OpenAIHyperParameter()
                {
                    MaxTokens = 200,
                    Temperature = 1.0
                });
                // Tag names echoed into the summary become plain words, so "The <knowledge>
                // states" becomes "The fact states".
                knowledge.KnowledgeSummary = knowledge.KnowledgeSummary.Replace("<knowledge>", "fact");
                knowledge.KnowledgeSummary = knowledge.KnowledgeSummary.Replace("<user_question>", "context");
                knowledge.IsProcessing = false;
                knowledge.ProcessingMessage = null;
                OnStateChanged();
                knowledge.IsUseful = true;
                knowledge.IsProcessed = true;
                // If the session already holds a source with this SourceId, that one stays and
                // this one is dropped.
                MergeKnowledgeSource(knowledge);
                OnStateChanged();
            });
            // ---------------------------------------- FINAL ANSWER PHASE ----------------------------
            var builder = new System.Text.StringBuilder();
            // A markdown blockquote list of sources with summaries, appended after the answer
            // text.
            var references = new System.Text.StringBuilder();
            references.AppendLine("> These are notable references you might find useful");
            foreach (var res in usefulKnowledge)
            {
                var cube = cubeIndex[res.SourceScope];
                var (link, title) = cube.GenerateLinkAndTitle(res);
                // Line breaks are removed so each summary stays on its own blockquote line.
                var summary = res.KnowledgeSummary.Trim().Replace("\n", "").Replace("\r", "");
                references.AppendLine($"> - [{title}]({link}): {summary}");
                GCOpenAIPlatform.Instance.TrackContentMeKnowledgeUsage(res, question);
            }

            addMessage($"Generating Final Answer from {usefulKnowledge.Count()} knowledge items...");
            OnStateChanged();
            builder.AppendLine($"<user_question>{questionMessage.RewrittenContent ?? question}</user_question>");
            foreach (var res in usefulKnowledge)
            {
                // The id is the position in KnowledgeSources, the numbering ProcessReferenceTag
                // maps back. A source at position 2 should be cited as [2].
                var id = KnowledgeSources.IndexOf(res);
                builder.AppendLine($"<reference id='{id}'>{res.Knowledge}</reference>");
            }
            builder.AppendLine("""
                refer to all <reference> and generate answer to <user_question> in most concise manner possible.
                Do not infer answer from your existing knowledge, only use what is specified in <reference> as part of the answer.
                Each sentence generated should have suffix with citation to <reference> used in this format: [id of the reference], there could be multiple citations for each sentences.

                After the answer, add new paragraph with message reminding user about:
                    - always check references for accuracy
                    - LLM may have misinterpreted the question
                    - LLM may have misinterpreted the reference
                    - not all relevant information may be included in the reference

                Only when <user_question> is about work ethics, add a new paragraph with message reminding user they can contact HR.
                Only when <user_question> is about incident or emergency, add a new paragraph with message reminding user to seek for help through appropriate channel and this platform should not be used for reporting emergency.
                """);

            // The empty container is added before the request, so streamed chunks have a prompt to
            // show in.
            var finalResponseContainer = new OpenAIChatMessage()
            {
                IsStreaming = true,
                Content = string.Empty,
                Role = "assistant"
            };
            finalResponseContainer.IsStreaming = true;
            ChatPrompts.Add(finalResponseContainer);
            OnChatPromptChanged();
            var answer = await GCOpenAIPlatform.Instance.GetGPT432KResponse(builder.ToString(), new OpenAIHyperParameter()
            {
                Temperature = 0.0,
                MaxTokens = 1000
            }, OnStreamingResponseReceived);
            // Once streaming ends, the full text is replaced by the linked version plus the
            // reference block.
            answer = ProcessReferenceTag(answer);
            finalResponseContainer.IsStreaming = false;
            finalResponseContainer.Content = answer + "\r\n\r\n" + references.ToString();

            // Only the first user question in the conversation gets a short form. FollowupQuestion
            // replays ShortContent in place of Content.
            if (ChatPrompts.FirstOrDefault(p => p.Role == "user") == questionMessage)
            {
                // added first question
                var instructQuestion = $$"""

                <user_question>${{question}}</user_question>
                Shorten <user_question> in as few words as possible.
                Do not include any tag or code


                """;
                var myshortQuestion = await GCOpenAIPlatform.Instance.GetGPT35InstructResponse(instructQuestion, new OpenAIHyperParameter()
                {
                    MaxTokens = 30,
                    Temperature = 0.0
                });
                // Strips the tag if the model echoes it.
                myshortQuestion = myshortQuestion.Replace("<user_question>", "");
                questionMessage.ShortContent = myshortQuestion;
            }

            // cleanup
            knowledgePlaceholder.Content = null;
            // Clearing Content ends the progress text; the placeholder and its References stay in
            // ChatPrompts.
            OnStateChanged();
            // From here on, PerformSearch rewrites each new question against the earlier ones.
            IsAlreadyAnswered = true;
        }

        /// <summary>
        /// Walks every session source. "[1]" never matches inside "[10]", because the closing
        /// bracket must follow the digits.
        /// </summary>
        private string ProcessReferenceTag(string response)
        {
            var buffer = new System.Text.StringBuilder(response);
            // Each "[n]" in the answer becomes a markdown link to the nth source in
            // KnowledgeSources. Sources of a cube no longer in Scopes get no link.
            var cubeIndex = Scopes.ToDictionary(s => s.Scope);

            foreach (var knowledge in KnowledgeSources)
            {
                // IndexOf gives the first equal item's position, which matches this loop's
                // position when the items are distinct.
                var id = KnowledgeSources.IndexOf(knowledge);
                if (!cubeIndex.TryGetValue(knowledge.SourceScope, out var cube))
                {
                    continue;
                }
                var (link, title) = cube.GenerateLinkAndTitle(knowledge);
                // For example, "[2]" becomes " [ [Title](link) ] " using that source's cube title
                // and link.
                buffer.Replace($"[{id}]", $" [ [{title}]({link}) ] ");
            }
            return buffer.ToString();
        }

        /// <summary>
        /// Builds a source link as raw HTML for Razor rendering, with link and title HTML-encoded
        /// first. A null source or an unknown cube gives an HTML comment, which shows nothing.
        /// </summary>
        public MarkupString GenerateLink(KnowledgeSource knowledge)
        {
            if (knowledge == null)
            {
                return (MarkupString)"<!--(Empty)-->";
            }

            // FirstOrDefault tolerates duplicate scopes, unlike the ToDictionary lookups
            // elsewhere.
            var cube = Scopes.FirstOrDefault(s => s.Scope == knowledge.SourceScope);
            if (cube == null)
            {
                return (MarkupString)"<!--(Empty)-->";
            }

            var (link, title) = cube.GenerateLinkAndTitle(knowledge);

            var encodedLink = System.Net.WebUtility.HtmlEncode(link);
            var encodedTitle = System.Net.WebUtility.HtmlEncode(title);

            return (MarkupString)$"<a href=\"{encodedLink}\" target=\"_blank\">{encodedTitle} <i class=\"bi bi-box-arrow-up-right\"></i></a>";
        }


        /// <summary>
        /// Answers from the sources already in KnowledgeSources, using a temporary "gpt-4-32k"
        /// session on the same Client. Returns false when the model's reply is judged to say the
        /// documents hold no answer; that reply is dropped, but the question stays in ChatPrompts.
        /// Returns true once the answer is added.
        /// </summary>
        public async Task<bool> FollowupQuestion(string question)
        {
            var questionMessage = new OpenAIChatMessage()
            {
                Role = "user",
                Content = question
            };
            ChatPrompts.Add(questionMessage);
            OnStateChanged();

            AddMessage("Generating Answer from current set of documents...");

            var session = new OpenAIChatSession(Client, "gpt-4-32k")
            {
                Persona = Persona
            };
            session.BeginSession();
            // Every source gathered in the session is included, not only the last question's.
            foreach (var knowledge in KnowledgeSources)
            {
                session.ChatPrompts.Add(new OpenAIChatMessage()
                {
                    Content = "<knowledge>" + knowledge.Knowledge + "</knowledge>",
                    Role = "system"
                });

            }
            foreach (var prompt in ChatPrompts)
            {
                // The new question is left out here: AddChatPrompt below sends it.
                if ((prompt.Role == "user" || prompt.Role == "assistant") && prompt != questionMessage)
                {
                    // Where ShortContent was set, the shorter text is replayed: the first
                    // question's short form, or earlier follow-up answers' one-sentence summaries.
                    session.ChatPrompts.Add(new OpenAIChatMessage()
                    {
                        Content = prompt.ShortContent ?? prompt.Content,
                        Role = prompt.Role
                    });
                }
            }
            await session.AddChatPrompt(question);
            // The last prompt of the temporary session is taken as the reply to the question.
            var lastMessage = session.ChatPrompts.Last();
            var proceedFurtherSearchCheck = await ShouldPerformSearch(lastMessage.Content);
            // This is a substring check, so "[true]" anywhere in the output counts; "[false]" or
            // any other text keeps the answer.
            if (proceedFurtherSearchCheck.Contains("[true]"))
            {
                return false;
            }


            // Content keeps the full answer; ShortContent holds the one-sentence version used in
            // later replays.
            lastMessage.ShortContent = await ShortenAnswer(lastMessage.Content);
            lastMessage.CustomType = "offer-search";
            // The reply object moves from the temporary session into this session's ChatPrompts.
            ChatPrompts.Add(lastMessage);
            // Links the question and the answer to this session; saving reads their QuestionId.
            OnChatPromptChanged();
            return true;
        }

        /// <summary>
        /// Returns the model's raw output; ten tokens leave room for the bracketed word.
        /// </summary>
        private async Task<string> ShouldPerformSearch(string message)
        {
            var prompt = "\r\n" +
                "<assistant_response>" + message + "</assistant_response>\r\n" +
                "\r\n" +
                "generate '[true]' if <assistant_response> mentioned that assistant could not find answer from available documents.\r\n" +
                "generate '[false]' otherwise.\r\n" +
                "\r\n";

            return await GCOpenAIPlatform.Instance.GetGPT35InstructResponse(prompt, new OpenAIHyperParameter()
            {
                MaxTokens = 10,
                Temperature = 0.0
            });
        }

        /// <summary>
        /// Produces the one-sentence form that FollowupQuestion stores in ShortContent.
        /// </summary>
        private async Task<string> ShortenAnswer(string message)
        {
            var prompt = "\r\n" +
                "<assistant_response>" + message + "</assistant_response>\r\n" +
                "Summarize <assistant_response> in one sentence. Do not include instructions for user in the response.\r\n" +
                "\r\n";

            return await GCOpenAIPlatform.Instance.GetGPT35InstructResponse(prompt, new OpenAIHyperParameter()
            {
                MaxTokens = 200,
                Temperature = 0.0
            });
        }
    }
}
