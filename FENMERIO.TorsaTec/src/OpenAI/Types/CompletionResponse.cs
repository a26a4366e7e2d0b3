using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace FENMERIO.TorsaTec.OpenAI.Types
{
	/// <summary>
	/// Represents a <see href="https://platform.openai.com/docs/guides/fine-tuning">Completion Response</see> object.
	/// <br/>
	/// <em>See the <see href="https://platform.openai.com/docs/api-reference/completions/object">Completion Response documentation</see> for more information.</em>
	/// </summary>
	public class CompletionResponse
	{
		/// <summary>
		/// Each property carries both attribute sets so Newtonsoft and System.Text.Json map the
		/// same snake_case names.
		/// </summary>
		[JsonPropertyName("id")]
		[Newtonsoft.Json.JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>
		/// Type of object returned, should be "text_completion"
		/// </summary>
		[JsonPropertyName("object")]
		[Newtonsoft.Json.JsonProperty("object")]
		public string Object { get; set; }

		/// <summary>
		/// Timestamp representing when the completion was created
		/// </summary>
		[JsonPropertyName("created")]
		[Newtonsoft.Json.JsonProperty("created")]
		public long Created { get; set; }

		/// <summary>
		/// In case of completions that are still being generated this value can be null
		/// </summary>
		[JsonPropertyName("model")]
		[Newtonsoft.Json.JsonProperty("model")]
		public string Model { get; set; }

		/// <summary>
		/// Collection of completion choices for the given prompts.
		/// </summary>
		[JsonPropertyName("choices")]
		[Newtonsoft.Json.JsonProperty("choices")]
		public List<Choice> Choices { get; set; }

		/// <summary>
		/// Set only when the call failed; IsError checks it.
		/// </summary>
		[JsonPropertyName("error")]
		[Newtonsoft.Json.JsonProperty("error")]
		public ErrorDetail Error { get; set; }

		// Tokens usage stats returned from OpenAI
		[JsonPropertyName("usage")]
		[Newtonsoft.Json.JsonProperty("usage")]
		public TokenUsage Usage { get; set; }

		/// <summary>
		/// Returns if Completion was successful, or if the Completion failed.
		/// </summary>
		public bool IsError => Error != null;

		/// <summary>
		/// One generated answer; legacy completions fill Text, chat endpoints fill Message.
		/// </summary>
		public class Choice
		{
			/// <summary>
			/// Content of single completion for given prompt
			/// </summary>
			[JsonPropertyName("text")]
			[Newtonsoft.Json.JsonProperty("text")]
			public string Text { get; set; }

			/// <summary>
			/// Index of prompt for which this is a completion
			/// </summary>
			[JsonPropertyName("index")]
			[Newtonsoft.Json.JsonProperty("index")]
			public int Index { get; set; }

			/// <summary>
			/// Logarithm of probability
			/// </summary>
			[JsonPropertyName("logprobs")]
			[Newtonsoft.Json.JsonProperty("logprobs")]
			public object Logprobs { get; set; }

			/// <summary>
			/// Why did this completion finish
			/// </summary>
			[JsonPropertyName("finish_reason")]
			[Newtonsoft.Json.JsonProperty("finish_reason")]
			public string FinishReason { get; set; }

			/// <summary>
			/// Used by Chat Endpoints
			/// </summary>
			[JsonPropertyName("message")]
			[Newtonsoft.Json.JsonProperty("message")]
			public Message Message { get; set; }
		}

		public class ErrorDetail
		{
			[JsonPropertyName("message")]
			[Newtonsoft.Json.JsonProperty("message")]
			public string Message { get; set; }

			[JsonPropertyName("type")]
			[Newtonsoft.Json.JsonProperty("type")]
			public string Type { get; set; }

			/// <summary>
			/// Not relevant for OpenAI api, Azure OpenAI api contains this field. <seealso href="https://learn.microsoft.com/en-us/azure/ai-services/openai/reference#error-codes"/>
			/// </summary>
			[JsonPropertyName("param")]
			[Newtonsoft.Json.JsonProperty("param")]
			public object Param { get; set; }

			/// <summary>
			/// What is the error code for this error message
			/// </summary>
			[JsonPropertyName("code")]
			[Newtonsoft.Json.JsonProperty("code")]
			public object Code { get; set; }

			/// <summary>
			/// Alias of Type under the "status" name, so either JSON field fills the same value. If
			/// both appear, the later one read wins.
			/// </summary>
			[JsonPropertyName("status")]
			[Newtonsoft.Json.JsonProperty("status")]
			public string Status { get => Type; set => Type = value; }
        }

		/// <summary>
		/// Chat reply body inside a choice.
		/// </summary>
		public class Message
		{
			[JsonPropertyName("content")]
			[Newtonsoft.Json.JsonProperty("content")]
			public string Content { get; set; }

			[JsonPropertyName("role")]
			[Newtonsoft.Json.JsonProperty("role")]
			public string Role { get; set; }
		}

		/// <summary>
		/// Counts as returned by the API; TotalTokens is normally Prompt plus Completion.
		/// </summary>
		public class TokenUsage
		{
			[JsonPropertyName("completion_tokens")]
			[Newtonsoft.Json.JsonProperty("completion_tokens")]
			public int Completion { get; set; }

			[JsonPropertyName("prompt_tokens")]
			[Newtonsoft.Json.JsonProperty("prompt_tokens")]
			public int Prompt { get; set; }

			[JsonPropertyName("total_tokens")]
			[Newtonsoft.Json.JsonProperty("total_tokens")]
			public int TotalTokens { get; set; }
		}
	}
}
