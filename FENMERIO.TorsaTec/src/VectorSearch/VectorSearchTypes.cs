/*
 * Data shapes for vector search: a stored content chunk with its embedding, a scored hit, a search
 * query, a request to add a JSON document, and a blob container location. Lowercase property names
 * serialize as written by default.
 */
using System.Collections.Generic;
using Azure.Data.Tables;
using System.Web;
using System.Net.Http;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Sentry;
using Azure;

namespace FENMERIO.TorsaTec.VectorSearch
{
	public class VectorIndexDocument
	{
		public string id { get; set; }
		public string documentReference { get; set; }
		public string documentField { get; set; }
		public string content { get; set; }
		public double[] vector { get; set; }
		public int contentSplitIndex { get; set; }
		public string scope { get; set; }
	}
	public class VectorIndexDocumentResult
	{
		public double score { get; set; }
		public string documentReference { get; set; }
		public string documentField { get; set; }
		public string content { get; set; }
		public int contentSplitIndex { get; set; }
		public string scope { get; set; }
	}

	public class VectorSearchRequest
	{
		public string Query { get; set; }
		/// <summary>
		/// VectorK and HitLimit are separate settings, and both start at 5 when not given.
		/// </summary>
		public int VectorK { get; set; } = 5;
		public int HitLimit { get; set; } = 5;
		public string Field { get; set; }

		public string Scope { get; set; }
	}
	/// <summary>
	/// VectorFields starts empty rather than null, so callers can add field names directly.
	/// </summary>
	public class VectorSearchAddContentRequest
	{
		public JObject Document { get; set; }
		public List<string> VectorFields { get; set; } = new List<string>();
		public string DocumentReference { get; set; }
		public string Scope { get; set; }
	}

	public class VectorSearchBlobContainer
	{
		public string ContainerUrl { get; set; }
		public string SASToken { get; set; }
	}
}
