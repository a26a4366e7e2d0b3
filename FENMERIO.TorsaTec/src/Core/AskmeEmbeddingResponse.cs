/*
 * Holds the embedded chunks returned for an embedding request.
 */
using System.Collections.Generic;

namespace FENMERIO.TorsaTec.Core
{
    public class AskmeEmbeddingResponse
    {
        public List<EmbeddingsChunk> EmbeddingsChunks { get; set; }
    }
}
