/*
 * Records a prompt, its response and their token counts. Only the three counts carry the
 * snake_case usage names, so Prompt and Response serialize under their own names.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FENMERIO.TorsaTec.OpenAI.Types;

namespace FENMERIO.TorsaTec.OpenAIPlatform;

public class TokenUsage
{
	public string Prompt { get; set; }

	public string Response { get; set; }

	[JsonPropertyName("completion_tokens")]
	[Newtonsoft.Json.JsonProperty("completion_tokens")]
	public int UsedByCompletion { get; set; }

	[JsonPropertyName("prompt_tokens")]
	[Newtonsoft.Json.JsonProperty("prompt_tokens")]
	public int UsedByPrompt { get; set; }

	[JsonPropertyName("total_tokens")]
	[Newtonsoft.Json.JsonProperty("total_tokens")]
	public int UsedTotal { get; set; }
}
