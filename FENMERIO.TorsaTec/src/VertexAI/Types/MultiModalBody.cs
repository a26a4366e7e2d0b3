/*
 * Shapes for Gemini request parts and responses: a response lists candidates, each with its
 * returned content, finish reason and safety ratings, together with token usage counts.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FENMERIO.TorsaTec.VertexAI.Types
{
    /// <summary>
    /// Holds fields for text, inline data with its MIME type, and a file URI; VideoMetadata adds
    /// start and end offsets to these.
    /// </summary>
    public class Data
    {
        public string text { get; set; }
        public string mimeType { get; set; }
        public string data { get; set; }
        public string fileUri {get;set;}
    }

    public class SafetySetting
    {
        public string category { get; set; }
        public string threshold { get; set; }
    }

    /// <summary>
    /// The time is split into whole seconds plus nanoseconds; for example, 1.5 seconds is seconds 1
    /// and nanos 500000000.
    /// </summary>
    public class Offset
    {
        public int seconds { get; set; }
        public int nanos { get; set; }
    }

    public class VideoMetadata : Data
    {
        public Offset startOffset { get; set; }
        public Offset endOffset { get; set; }
    }

    public class Candidate
    {
        public ResponseContent content { get; set; }
        public string finishReason { get; set; }
        public List<SafetyRating> safetyRatings { get; set; }
    }

    public class ResponseContent
    {
        public string role { get; set; }
        public List<Part> parts { get; set; }
    }

    public class Part
    {
        public string text { get; set; }
    }

    /// <summary>
    /// Candidate order is kept as received, so a reply's text is found under candidates, then
    /// content.parts, then text.
    /// </summary>
    public class GeminiResponse
    {
        public List<Candidate> candidates { get; set; }
        public UsageMetadata usageMetadata { get; set; }
    }

    public class SafetyRating
    {
        public string category { get; set; }
        public string probability { get; set; }
    }

    /// <summary>
    /// Counts are taken from the reply as given; totalTokenCount is read, not summed here.
    /// </summary>
    public class UsageMetadata
    {
        public int promptTokenCount { get; set; }
        public int candidatesTokenCount { get; set; }
        public int totalTokenCount { get; set; }
    }
}
