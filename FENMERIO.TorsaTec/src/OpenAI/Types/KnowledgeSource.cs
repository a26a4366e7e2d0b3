using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json.Linq;

namespace FENMERIO.TorsaTec.OpenAI.Types
{
	/**
	 * KnowledgeSource is a citation from an external SourceDocument.
	 * The citation can be about anything; real knowledge, import, not important, etc.
	 */
	public class KnowledgeSource
	{
		/// <summary>
		/// Raw JSON of the cited document, kept untyped so any source shape fits.
		/// </summary>
		public JObject SourceDocument { get; set; }

		/// <summary>
		/// Starts empty rather than null, so callers can add without checking.
		/// </summary>
		public List<KnowledgeSource> RelatedKnowledge { get; set; } = new List<KnowledgeSource>();

		public string SourceId { get; set; }

		public string InternalId { get; set; }

		public int Index { get; set; } = 0;

		// If this is about embedding, we will store the related chunk metadata here
		public string SourceEmbeddingChunkContentKey { get; set; }

		/// <summary>
		/// Page in the source document that the citation points to.
		/// </summary>
		public int SourcePage { get; set; }

		public string Knowledge { get; set; }

		public string KnowledgeSummary { get; set; }

		public double Certainty { get; set; }

		// If this is about LLM generated knowledge, fact, or context enhancement,
		// we will store the usefulness of the content here
		public bool IsUseful { get; set; }

		// From 0 - 100; the higher the more useful
		public int Usefulness { get; set; } = 0;

		// Reason why this content is useful
		public string Rationale { get; set; }

		// If this is about document summarization, we will store the processing state here
		public bool IsProcessing { get; set; }

		public bool IsProcessed { get; set; }

		public string ProcessingMessage { get; set; }

		public string SourceScope { get; set; }

		public object OriginObject { get; set; }
	}

	/// <summary>
	/// Singleton comparer; use Instance, as the constructor is private.
	/// </summary>
	public class KnowledgeSourceComparer : IEqualityComparer<KnowledgeSource>
	{
		private KnowledgeSourceComparer() { }

		public static readonly KnowledgeSourceComparer Instance = new KnowledgeSourceComparer();

		/// <summary>
		/// Compares by SourceId only, so two sources with the same id count as one in Distinct or
		/// HashSet. Throws if x.SourceId is null; a null y yields false.
		/// </summary>
		public bool Equals(KnowledgeSource x, KnowledgeSource y) =>
			x.SourceId.Equals(y?.SourceId);
		/// <summary>
		/// Must agree with Equals: hashes SourceId alone, and throws on a null SourceId.
		/// </summary>
		public int GetHashCode([DisallowNull] KnowledgeSource obj) =>
			obj.SourceId.GetHashCode();
	}
}
