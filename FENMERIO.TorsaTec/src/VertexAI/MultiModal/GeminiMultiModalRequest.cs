/*
 * Request body shapes for a Gemini multimodal call: role-tagged messages whose parts carry text or
 * inline data with a MIME type, plus one safety setting and generation settings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using FENMERIO.TorsaTec.VertexAI.Types;

namespace FENMERIO.TorsaTec.VertexAI.MultiModal
{
	public class MultiModalContent
	{
		public string role { get; set; }
		public List<MultiModalPart> parts { get; set; }
	}

	public class InlineData
	{
		public string mimeType { get; set; }
		public string data { get; set; }
	}

	public class MultiModalPart
	{
		public InlineData inlineData { get; set; }
		public string text { get; set; }
	}

	public class GeminiMultiModalRequest
	{
		/// <summary>
		/// Starts empty, so messages can be appended without a null check.
		/// </summary>
		public List<MultiModalContent> contents { get; set; } = new List<MultiModalContent>();
		public SafetySettings safety_settings { get; set; }
		public GeminiHyperParameter generation_config { get; set; }
	}

	public class SafetySettings
	{
		public string category { get; set; }
		public string threshold { get; set; }
	}
}
