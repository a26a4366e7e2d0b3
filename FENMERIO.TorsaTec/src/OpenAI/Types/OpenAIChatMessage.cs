using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace FENMERIO.TorsaTec.OpenAI.Types
{
	public class OpenAIChatMessage
	{
		private string _RenderedContent;
		private OpenAIChatSession _Session;

		[JsonIgnore]
		[Newtonsoft.Json.JsonIgnore]
		public OpenAIChatSession Session
		{
			get { return _Session; }
			set { _Session = value; }
		}

		[JsonPropertyName("role")]
		[Newtonsoft.Json.JsonProperty("role")]
		public string Role { get; set; } = "system";

		[JsonPropertyName("content")]
		[Newtonsoft.Json.JsonProperty("content")]
		public string Content { get; set; } = string.Empty;

		/// <summary>
		/// The unique id of the question (chat completion) made up by the combination of session id and prompt index.
		/// This allows for tracking the question and response pair as well as other things like AI feedback.
		/// </summary>
		public string QuestionId
		{
			get
			{
				if (_Session == null)
				{
					throw new InvalidOperationException("Session is not set");
				}

				// Position in the session's prompt list is part of the id, so reordering or
				// removing earlier prompts changes the ids of later ones.
				int promptIndex = _Session.ChatPrompts.IndexOf(this);

				if (promptIndex == -1)
				{
					throw new InvalidOperationException("ChatPrompt is not in the session");
                }

				if (Role == "user")
				{
					return $"{_Session.SessionId}-{promptIndex}";
				}
				else if (Role == "assistant")
				{
					// Walks back to the nearest user prompt so an answer shares its question's id.
					for (int i = promptIndex - 1; i >= 0; i--)
					{
						if (_Session.ChatPrompts[i].Role == "user")
						{
							return $"{_Session.SessionId}-{i}";
						}
					}
				}

				// Reached for roles other than user and assistant, such as the default "system",
				// and for answers with no earlier user prompt.
				return _Session.SessionId + "-UnknownQuestion";
			}
		}

		// Short one-sentence content for the session pane, navbar, etc.
		public string ShortContent { get; set; }

		// The rewritten content of the prompt (from .rewrite-prompt) purely for search index purposes
		public string RewrittenContent { get; set; }

		// Rendered content after applying all the tags
		[JsonIgnore]
		[Newtonsoft.Json.JsonIgnore]
		public string RenderedContent
		{
			// Falls back to Content until tags are rendered, so readers never see null unless
			// Content is null.
			get { return _RenderedContent ?? Content; }
			set { _RenderedContent = value; }
		}

		public string CustomType { get; set; }

		public string Model { get; set; }

		/// <summary>
		/// Only System.Text.Json skips this; Newtonsoft still serializes the raw response.
		/// </summary>
		[JsonIgnore]
		public CompletionResponse APIResponse { get; set; }

		public bool IsExcludedFromContext { get; set; } = false;

		public string PromptTemplateId { get; set; }

		public string CustomFeedbackContext { get; set; } = null;

		public string CustomId { get; set; }

		[JsonIgnore]
		[Newtonsoft.Json.JsonIgnore]
		public bool IsStreaming { get; set; }

		/// <summary>
		/// Bytes are kept out of JSON; the data URI form is what gets stored.
		/// </summary>
		[JsonIgnore]
		[Newtonsoft.Json.JsonIgnore]
		public byte[] VisionContent { get; set; }

		public string VisionContentDataUri { get; set; }

		[JsonIgnore]
		[Newtonsoft.Json.JsonIgnore]
		public string ContentAddendum { get; set; } = string.Empty;

		/// <summary>
		/// Set at construction in UTC and not serialized, so a deserialized message gets the load
		/// time.
		/// </summary>
		[JsonIgnore]
		[Newtonsoft.Json.JsonIgnore]
		public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;

		public List<KnowledgeSource> References { get; set; } = new List<KnowledgeSource>();
		public List<string> Tags { get; set; } = new List<string>();
	}
}
