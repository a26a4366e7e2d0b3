/*
 * Holds one document's title, page count, file name and URLs, along with its list of embedded
 * chunks, which starts empty rather than null.
 */
using System.Collections.Generic;
using FENMERIO.TorsaTec.Core;

namespace FENMERIO.TorsaTec.ConsultMe
{
    public class ConsultMeDocument
    {
        public string Version { get; set; }
        public int TotalPages { get; set; }
        public string Title { get; set; }
        public string DocFileName { get; set; }
        public string Url { get; set; }
        public string JsonUrl { get; set; }
        public string CoverUrl { get; set; }
        public List<EmbeddingsChunk> Embeddings { get; set; } = new List<EmbeddingsChunk>();
    }
}
