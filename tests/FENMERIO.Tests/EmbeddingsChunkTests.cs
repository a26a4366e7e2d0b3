/*
 * Checks that EmbeddingsChunk.Compress and Decompress round-trip a vector through base64 and that
 * CosineSimilarity works on chunks holding only encoded data.
 */
using FENMERIO.TorsaTec.Core;
using Xunit;

namespace FENMERIO.Tests;

public class EmbeddingsChunkTests
{
    [Fact]
    public void DecompressRestoresVectorAndMagnitudeFromBase64()
    {
        var chunk = new EmbeddingsChunk { Base64EncodedEmbeddings = EmbeddingsChunk.Compress(new[] { 3.0, -4.0, 0.5, 0.1 }) };

        chunk.Decompress();

        // Stored as float32, so 0.1 comes back to float precision.
        Assert.Equal(new[] { 3.0, -4.0, 0.5, 0.1 }, chunk.Embeddings, (a, b) => Math.Abs(a - b) < 1e-6);
        // The squares sum to 9 + 16 + 0.25 + 0.01, so the magnitude is √25.26 ≈ 5.0259.
        Assert.Equal(Math.Sqrt(25.25 + 0.01), chunk.EmbeddingsMagnitude!.Value, 5);
    }

    [Fact]
    public void CosineSimilarityOfEncodedChunks()
    {
        EmbeddingsChunk Encoded(params double[] v) => new EmbeddingsChunk { Base64EncodedEmbeddings = EmbeddingsChunk.Compress(v) };
        var query = Encoded(1, 2, 0);

        Assert.Equal(1.0, query.CosineSimilarity(Encoded(2, 4, 0)), 6);
        // The dot product is -2 + 2 + 0 = 0, so the vectors are orthogonal.
        Assert.Equal(0.0, query.CosineSimilarity(Encoded(-2, 1, 5)), 6);
        Assert.Equal(-1.0, query.CosineSimilarity(Encoded(-1, -2, 0)), 6);
        // The dot product is 1, and the magnitudes are √5 and √10, giving 1/√50 ≈ 0.1414.
        Assert.Equal(1 / Math.Sqrt(50), query.CosineSimilarity(Encoded(1, 0, 3)), 6);
    }
}
