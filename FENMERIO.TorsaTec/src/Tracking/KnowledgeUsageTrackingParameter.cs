/*
 * Plain data holder for knowledge-usage tracking: four fixed string constants and lowercase string
 * properties, which serialize under those names by default.
 */
using System.Diagnostics.CodeAnalysis;

namespace FENMERIO.TorsaTec.Tracking
{
	public class KnowledgeUsageTrackingParameter
	{
		/// <summary>
		/// Nothing here ties these constants to method; callers choose which value to assign.
		/// </summary>
		public const string CONTENTME_CUBE_USAGE = "TrackContentMeCubeUsage";
		public const string CONTENTME_DOCUMENT_USAGE = "TrackContentMeDocumentUsage";
		public const string BROWNIE_KNOWLEDGE_GROUP = "TrackBrownieGroupUsage";
		public const string BROWNIE_KNOWLEDGE_ITEM = "TrackBrownieGroupKnowledgeUsage";

		public string method { get; set; }
		public string cubeName { get; set; }
		public string docId { get; set; }
		public string botname { get; set; }
		public string groupName { get; set; }
		public string knowledgeRowKey { get; set; }
		public string userId { get; set; }
		public string userPrompt { get; set; }
	}
}
