/*
 * Maps an embeddings API reply, read by either System.Text.Json or Newtonsoft, to a list of
 * vectors with their input index, the model name and token usage.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace FENMERIO.TorsaTec.OpenAI.Types
{
	public class OpenAIEmbeddingResponse
	{
		[JsonPropertyName("data")]
		[Newtonsoft.Json.JsonProperty("data")]
		public List<EmbeddingResult> Result { get; set; }

		[JsonPropertyName("model")]
		[Newtonsoft.Json.JsonProperty("model")]
		public string Model { get; set; }

		[JsonPropertyName("usage")]
		[Newtonsoft.Json.JsonProperty("usage")]
		public EmbeddingUsage Usage { get; set; }

		public class EmbeddingResult
		{
			/// <summary>
			/// Index gives the input position this vector belongs to; it stays 0 if the field is
			/// absent.
			/// </summary>
			[JsonPropertyName("index")]
			[Newtonsoft.Json.JsonProperty("index")]
			public int Index { get; set; } = 0;

			[JsonPropertyName("embedding")]
			[Newtonsoft.Json.JsonProperty("embedding")]
			public double[] Vector { get; set; }
		}

		public class EmbeddingUsage
		{
			[JsonPropertyName("prompt_tokens")]
			[Newtonsoft.Json.JsonProperty("prompt_tokens")]
			public int Prompt { get; set; }

			[JsonPropertyName("total_tokens")]
			[Newtonsoft.Json.JsonProperty("total_tokens")]
			public int Total { get; set; }
		}
	}
}
