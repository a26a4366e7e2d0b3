/*
 * Holds the text content sent with an embedding request.
 */
namespace FENMERIO.TorsaTec.Core
{
    public class AskmeEmbeddingRequest
    {
        public string Content { get; set; }
    }
}
