/*
 * Extends an embeddings chunk so that setting Chunk also records OriginalContent. Replacing the
 * text generated for embedding drops the token count and Base64 embeddings derived from it, so
 * CountToken has to be called again afterwards.
 */
using FENMERIO.TorsaTec.Core;

namespace FENMERIO.TorsaTec.Documining
{
    public class DocuMiningChunk : EmbeddingsChunk
    {
        private string _GeneratedContentForEmbeddings;

        public int? TokenCount { get; set; }

        /// <summary>
        /// This property is hidden with new, so a write through an EmbeddingsChunk reference skips
        /// OriginalContent.
        /// </summary>
        public new string Chunk
        {
            get
            {
                return base.Chunk;
            }
            set
            {
                base.Chunk = value;
                OriginalContent = value;
            }
        }

        public string GeneratedContentForEmbeddings
        {
            get
            {
                return _GeneratedContentForEmbeddings;
            }

            set
            {
                _GeneratedContentForEmbeddings = value;
                TokenCount = null;
                Base64EncodedEmbeddings = null;
            }
        }

        public void CountToken()
        {
            TokenCount = GenAI.CountTokens(GeneratedContentForEmbeddings);
        }
    }
}
