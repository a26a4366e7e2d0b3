/*
 * Holds one chat conversation as an ordered message list and runs its exchanges through a
 * GCOpenAIPlatform client. A caller adds a user message with AddNewUserPrompt, which creates the
 * system prompt the first time it runs. The caller then calls InvokeAI, which appends an empty
 * assistant message and fills it token by token from a streaming reply. ChatPrompts is the shared
 * state: each change goes through OnChatPromptChanged, which points every message back at this
 * session and raises ChatPromptsChanged. StreamingResponseReceived reports each token and then a
 * completion flag. Client is not serialized and must be set before messages are added or sent.
 */
using FENMERIO.TorsaTec.OpenAI.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace FENMERIO.TorsaTec.OpenAI
{
	public class OpenAIChatSession
	{
		public string SessionId { get; set; } = Guid.NewGuid().ToString();
		public string SessionName { get; set; } = "(New Session)";
		public DateTimeOffset SessionStart { get; set; } = DateTimeOffset.Now;
		[JsonInclude]
		public List<OpenAIChatMessage> ChatPrompts { get; init; } = new List<OpenAIChatMessage>();
		[JsonInclude]
		public List<KnowledgeSource> KnowledgeSources { get; init; } = new List<KnowledgeSource>();

		public event Action ChatPromptsChanged;
		public event Action StateChanged;
		/// <summary>
		/// The payload is (token, isFinished): (token, false) for each streamed piece, then (empty
		/// string, true) once the full reply has arrived.
		/// </summary>
		public event Action<(string, bool)> StreamingResponseReceived;

		protected void OnStreamingResponseReceived((string, bool) data)
		{
			StreamingResponseReceived?.Invoke(data);
		}
		/// <summary>
		/// Re-links every message to this session before notifying, so messages added or
		/// deserialized since the last change also get Session set.
		/// </summary>
		protected void OnChatPromptChanged()
		{
			foreach (var p in ChatPrompts)
			{
				p.Session = this;
			}
			ChatPromptsChanged?.Invoke();
		}

		
        /// <summary>
        /// Walks the messages in order, skips those whose References is null, and yields every
        /// reference without removing repeats across messages.
        /// </summary>
        [IgnoreDataMember, JsonIgnore]
        public IEnumerable<KnowledgeSource> KnowledgeSourcesFromEachMessage
        {
            get
            {
				foreach (var prompt in ChatPrompts)
				{
					if (prompt.References != null)
					{
						foreach (var src in prompt.References)
						{
							yield return src;
						}
					}
				}
            }
        }
        [Obsolete]
		public string DeploymentId { get; set; } = "gpt-35-turbo";
		/// <summary>
		/// Alias over DeploymentId; reading or writing either one touches the same value.
		/// </summary>
		public string Model { get { return DeploymentId; } set { DeploymentId = value; } }
		/// <summary>
		/// When true, assistant replies are also left out of the context sent to the model, in
		/// addition to messages flagged IsExcludedFromContext.
		/// </summary>
		public bool IsRemoveModelAnswer { get; set; } = false;

        [IgnoreDataMember, JsonIgnore]
        public GCOpenAIPlatform Client { get; set; }

		[JsonInclude]
		public bool IsSessionBegan { get; set; }

        [IgnoreDataMember, JsonIgnore]
        public string NewUserPrompt { get; set; }

        /// <summary>
        /// Points at the assistant message being filled by the current stream; the text path swaps
        /// in a blank message once its stream ends.
        /// </summary>
        [IgnoreDataMember, JsonIgnore]
        public OpenAIChatMessage StreamingMessage { get; set; } = new OpenAIChatMessage() { IsStreaming = false, Role = ChatPromptRoles.Assistant };

		/// <summary>
		/// Omitting deploymentId stores null over the "gpt-35-turbo" default, so Model stays null
		/// until it is set.
		/// </summary>
		public OpenAIChatSession(GCOpenAIPlatform client, string deploymentId = null)
		{
			Client = client;
			DeploymentId = deploymentId;
		}
		public OpenAIChatSession()
		{

		}

		
        protected void OnStateChanged()
        {
            StateChanged?.Invoke();
        }

		[JsonInclude]
		public OpenAIChatMessage SystemPrompt { get; private set; }



		public string Persona { get; set; } 

        /// <summary>
        /// Overrides may append more text. The result is trimmed, and an empty result leaves the
        /// system prompt hidden and without content.
        /// </summary>
        protected virtual void OnCreatingSystemPrompt(StringBuilder sb)
		{
			sb.AppendLine(this.Persona);
		}
        
        /// <summary>
        /// Creates the system message only while SystemPrompt is null. Without persona text, the
        /// message stays excluded from context and typed custom-hide-from-ui. With persona text, it
        /// is sent and typed persona. Either way it is appended to ChatPrompts.
        /// </summary>
        [Obsolete]
		public void BeginSession()
		{
			this.IsSessionBegan = true;
			if (this.SystemPrompt == null)
			{
				this.SystemPrompt = new OpenAIChatMessage()
				{
					Role = ChatPromptRoles.System,
					IsExcludedFromContext = true,
					CustomType = "custom-hide-from-ui"
				};
				var sb = new StringBuilder();
				OnCreatingSystemPrompt(sb);
				var sp = sb.ToString().Trim();
				if (!string.IsNullOrEmpty(sp))
				{
					this.SystemPrompt.Content = sp;
					this.SystemPrompt.IsExcludedFromContext = false;
					this.SystemPrompt.CustomType = "persona";
				}

				this.ChatPrompts.Add(this.SystemPrompt);
				OnChatPromptChanged();
			}
		}


		public OpenAIChatMessage AddNewUserPrompt(string prompt = null, string rewrittenPrompt = null, byte[] visionContent = null)
		{
			if (!this.IsSessionBegan)
			{
				BeginSession();
			}
			// Each new question gets a fresh id on the client, set before the user message is
			// stored.
			this.Client.CurrentQuestionId = Guid.NewGuid().ToString();
			// Image bytes are also kept as a JPEG data URI; for example, bytes {1,2,3} give
			// data:image/jpeg;base64,AQID.
			var newChat = new OpenAIChatMessage()
			{
				Role = ChatPromptRoles.User,
				Content = prompt,
				RewrittenContent = rewrittenPrompt,
				VisionContent = visionContent,
				VisionContentDataUri = visionContent == null ? null : "data:image/jpeg;base64," +
                        Convert.ToBase64String(visionContent)
			};
			this.ChatPrompts.Add(newChat);
			OnChatPromptChanged();
			return newChat;
		}

		/// <summary>
		/// The path is chosen from the last message, and an empty ChatPrompts throws at Last().
		/// Image content goes through the vision stream and is then cleared, so later turns do not
		/// resend it. Otherwise the text stream runs with the given model, or with Model when none
		/// is given.
		/// </summary>
		public async Task<string> InvokeAI(OpenAIHyperParameter hParameter, string model = null)
		{
			var lastMessage = this.ChatPrompts.Last();
			string finalResponse;
			if (lastMessage.VisionContent != null)
			{
				finalResponse = await InvokeAIWithVision_Internal(hParameter);
				lastMessage.VisionContent = null; //Remove VisionContent after
			}
			else
			{
				finalResponse = await InvokeAI_Internal(hParameter, model);
			}
			
			return finalResponse;
		}

		private async Task<string> InvokeAIWithVision_Internal(OpenAIHyperParameter hParameter)
		{
			// Drops excluded messages, and also assistant replies when IsRemoveModelAnswer is set.
			// The list is taken before the placeholder reply is added, so the placeholder is not
			// sent.
			var toSend = this.ChatPrompts.Where(p => this.IsRemoveModelAnswer ? !p.IsExcludedFromContext && p.Role != ChatPromptRoles.Assistant : !p.IsExcludedFromContext).Select(p => new OpenAIChatMessageForAPI(p)).ToList();

			string finalResponse = string.Empty;
			// The placeholder reply is tagged with the fixed model name gpt-4 and added before the
			// call, so listeners see it while tokens arrive.
			var responseMessage = new OpenAIChatMessage() { Role = ChatPromptRoles.Assistant, Model = "gpt-4", Content = finalResponse };
			this.ChatPrompts.Add(responseMessage);
			OnChatPromptChanged();
			StreamingMessage = responseMessage;
			await Task.Run(async () =>
			{
				// Passes the most recent user message separately from the filtered context list.
				await this.Client.GetStreamingVisionResponse(
					toSend,
					this.ChatPrompts.Last(p => p.Role == ChatPromptRoles.User),
					hParameter,
					(string token) => {
						StreamingMessage.IsStreaming = true;
						StreamingMessage.Content += token;
						StreamingResponseReceived?.Invoke((token, false));
					},
					(string allResponse) => {
						// The completion callback overwrites the accumulated tokens with the full
						// reply and captures it as the return value.
						StreamingMessage.Content = allResponse;
						finalResponse = allResponse;
						StreamingMessage.IsStreaming = false;
						StreamingResponseReceived?.Invoke((string.Empty, true));
					});
			});

			// Returns an empty string if the completion callback never ran. This path neither
			// raises ChatPromptsChanged after streaming nor resets StreamingMessage.
			return finalResponse;
		}

        private async Task<string> InvokeAI_Internal(OpenAIHyperParameter hParameter, string model = null)
        {
            var toSend = this.ChatPrompts.Where(p => this.IsRemoveModelAnswer ? !p.IsExcludedFromContext && p.Role != ChatPromptRoles.Assistant : !p.IsExcludedFromContext).Select(m => new OpenAIChatMessageForAPI(m)).ToList();
            if (model == null)
            {
                model = this.Model;
            }

            // Temperature falls back to 1 when unset, and Streaming requests a token-by-token
            // reply that is handled by the callbacks below.
            var request = new OpenAIRequest
            {
                Model = model,
                Temperature = hParameter.Temperature ?? 1,
                Messages = toSend,
                MaxTokens = hParameter.MaxTokens,
                Streaming = true
            };

            string finalResponse = string.Empty;
            // The placeholder starts with IsStreaming true, so listeners see it as in progress
            // before the first token arrives.
            var responseMessage = new OpenAIChatMessage() { Role = ChatPromptRoles.Assistant, Model = model, Content = finalResponse, IsStreaming = true };
            this.ChatPrompts.Add(responseMessage);
            OnChatPromptChanged();
            StreamingMessage = responseMessage;

            // Task.Run starts the streaming on the thread pool, so the callbacks change
            // StreamingMessage and raise events away from the caller's thread.
            await Task.Run(async () =>
            {
                await this.Client.GetStreamingResponse(
                    request,
                    (string token) => {
                        StreamingMessage.IsStreaming = true;
                        StreamingMessage.Content += token;
                        StreamingResponseReceived?.Invoke((token, false));
                    },
                    (string allResponse) => {
                        StreamingMessage.Content = allResponse;
                        finalResponse = allResponse;
                        StreamingMessage.IsStreaming = false;
                        StreamingResponseReceived?.Invoke((string.Empty, true));
                    });
            });

            // Notifies once more with the completed reply, then detaches StreamingMessage from the
            // finished message by swapping in a blank one.
            OnChatPromptChanged();
            StreamingMessage = new OpenAIChatMessage();
            return finalResponse;
        }

		/// <summary>
		/// Non-streaming path: adds the user message and sends the filtered context through
		/// SendChat, using DeploymentId as both deployment and model. It then appends either an
		/// error entry or the first choice's content.
		/// </summary>
		[Obsolete]
		public async Task AddChatPrompt (string prompt, int maxResponseLength = 100, double temperature = 1, string rewrittenPrompt = null)
		{
			if (!this.IsSessionBegan)
			{
				BeginSession();
			}
			this.ChatPrompts.Add(new OpenAIChatMessage() { Role = ChatPromptRoles.User, Content = prompt, RewrittenContent = rewrittenPrompt });
			OnChatPromptChanged();
			var current = this.ChatPrompts.Where(p => this.IsRemoveModelAnswer ? !p.IsExcludedFromContext && p.Role != ChatPromptRoles.Assistant : !p.IsExcludedFromContext).ToList();
			this.Client.CurrentQuestionId = Guid.NewGuid().ToString();
			var response = await this.Client.SendChat(this.DeploymentId, this.DeploymentId, current, maxResponseLength, temperature);
			// An error body becomes a special-error message flagged IsExcludedFromContext, so it
			// is not sent in later turns.
			if (response.Error != null)
			{
				this.ChatPrompts.Add(new OpenAIChatMessage()
				{
					Role = ChatPromptRoles.Error,
					Content = response.Error.Message,
					APIResponse = response,
					IsExcludedFromContext = true
				});
			}
			else
			{
				this.ChatPrompts.Add(new OpenAIChatMessage() { Role = ChatPromptRoles.Assistant, Model = DeploymentId, Content = response.Choices[0].Message.Content, APIResponse = response });
			}
			OnChatPromptChanged();
		}
	}
}
