/*
 * Carries a chat completion request body. The attributes give the snake_case wire names for both
 * System.Text.Json and Newtonsoft.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace FENMERIO.TorsaTec.OpenAI.Types
{
	public class OpenAIRequest
	{
		[JsonPropertyName("model")]
		[Newtonsoft.Json.JsonProperty("model")]
		public string Model { get; set; }

		[JsonPropertyName("temperature")]
		[Newtonsoft.Json.JsonProperty("temperature")]
		public double Temperature { get; set; }

		[JsonPropertyName("messages")]
		[Newtonsoft.Json.JsonProperty("messages")]
		public List<OpenAIChatMessageForAPI> Messages { get; set; }

		/// <summary>
		/// With default serializer settings, an unset value is sent as 0 rather than omitted.
		/// </summary>
		[JsonPropertyName("max_tokens")]
		[Newtonsoft.Json.JsonProperty("max_tokens")]
		public int MaxTokens { get; set; }

		// For simplicity, this only supports streaming and nonstreaming right now
		[JsonPropertyName("stream")]
		[Newtonsoft.Json.JsonProperty("stream")]
		public bool Streaming { get; set; }
	}
}
