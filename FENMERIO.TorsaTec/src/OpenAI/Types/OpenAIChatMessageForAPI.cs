/*
 * Reduces a chat message to the role and content sent to the API; the subclass adds a JSON content
 * template.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FENMERIO.TorsaTec.OpenAI.Types
{
	/**
	 * A much simpler version of the OpenAIChatMessage class used for saving bandwidth.
	 */
	public class OpenAIChatMessageForAPI
	{
		public OpenAIChatMessageForAPI() { }
		/// <summary>
		/// A non-empty RewrittenContent replaces Content, and ContentAddendum is then appended to
		/// whichever text won. For example, content "Hi", rewrite "Hello" and addendum "!" give
		/// "Hello!".
		/// </summary>
		public OpenAIChatMessageForAPI(OpenAIChatMessage message)
		{
			Role = message.Role;
			Content = message.Content;

			if (!string.IsNullOrEmpty(message.RewrittenContent))
			{
				Content = message.RewrittenContent;
			}

			if (!string.IsNullOrEmpty(message.ContentAddendum))
			{
				Content = Content + message.ContentAddendum;
			}
		}

		[JsonPropertyName("role")]
		[Newtonsoft.Json.JsonProperty("role")]
		public string Role { get; set; } = "system";

		[JsonPropertyName("content")]
		[Newtonsoft.Json.JsonProperty("content")]
		public string Content { get; set; } = string.Empty;
	}

	public class OpenAIChatMessageForAPIWithTemplate : OpenAIChatMessageForAPI
	{
		[JsonPropertyName("contentTemplate")]
		[Newtonsoft.Json.JsonProperty("contentTemplate")]
		public JObject ContentTemplate { get; set; }
	}
}
