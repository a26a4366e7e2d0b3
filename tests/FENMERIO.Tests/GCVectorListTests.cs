/*
 * Writes embedding chunks into a binary stream with GCVectorList.WriteToStream and reads them back
 * with StreamingMatch. StreamingMatch yields an id and a cosine score for each chunk that passes
 * the id filter, in written order. It must also give the same result when reads return few bytes.
 * A stream not in this format fails as invalid data, and chunks of different lengths are refused
 * when written.
 */
using FENMERIO.TorsaTec.Core;
using FENMERIO.TorsaTec.DocumentEmbedding;
using Xunit;

namespace FENMERIO.Tests;

public class GCVectorListTests
{
    [Fact]
    public async Task WrittenChunksStreamBackAsScoresForFilteredIds()
    {
        var chunks = new List<EmbeddingsChunk>
        {
            new() { Id = "same", Embeddings = new[] { 2.0, 0.0 } },
            new() { Id = "orthogonal", Embeddings = new[] { 0.0, 3.0 } },
            new() { Id = "skipped", Embeddings = new[] { 1.0, 1.0 } },
            new() { Id = "diagonal", Embeddings = new[] { 1.0, 1.0 } },
        };
        using var stream = new MemoryStream();
        GCVectorList.WriteToStream(chunks, stream);
        // The stream is rewound so that StreamingMatch reads from the first byte.
        stream.Position = 0;

        var query = new EmbeddingsChunk { Embeddings = new[] { 1.0, 0.0 } };
        var results = new List<(string, double)>();
        // The filter drops "skipped", which has the same vector as "diagonal", so only the id
        // decides whether it appears.
        await foreach (var r in GCVectorList.StreamingMatch(stream, query, id => id != "skipped"))
            results.Add(r);

        Assert.Equal(new[] { "same", "orthogonal", "diagonal" }, results.Select(r => r.Item1));
        // Against (1, 0), the vector (2, 0) scores 2/2 = 1, (0, 3) scores 0, and (1, 1) scores
        // 1/√2 = √0.5.
        Assert.Equal(new[] { 1.0, 0.0, Math.Sqrt(0.5) }, results.Select(r => r.Item2), (a, b) => Math.Abs(a - b) < 1e-9);

        // A network stream may hand out the header in pieces.
        var trickled = new List<(string, double)>();
        // The same bytes are read again five at a time, and the results must be identical.
        await foreach (var r in GCVectorList.StreamingMatch(new TrickleStream(stream.ToArray()), query, id => id != "skipped"))
            trickled.Add(r);
        Assert.Equal(results, trickled);
    }

    // Gives at most five bytes per read.
    class TrickleStream(byte[] data) : MemoryStream(data)
    {
        /// <summary>
        /// Both Read overloads are capped, so the limit holds whichever one the reader calls.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 5));
        public override int Read(Span<byte> buffer) => base.Read(buffer[..Math.Min(buffer.Length, 5)]);
    }

    [Fact]
    public async Task RejectsForeignStreamAndMixedDimensions()
    {
        var query = new EmbeddingsChunk { Embeddings = new[] { 1.0 } };
        await Assert.ThrowsAsync<InvalidDataException>(async () =>
        {
            // Sixty-four zero bytes are not a stream WriteToStream produced, so reading throws
            // InvalidDataException.
            await foreach (var _ in GCVectorList.StreamingMatch(new MemoryStream(new byte[64]), query, _ => true)) { }
        });

        var mixed = new List<EmbeddingsChunk>
        {
            new() { Id = "a", Embeddings = new[] { 1.0, 0.0 } },
            new() { Id = "b", Embeddings = new[] { 1.0 } },
        };
        // Dimensions 2 and 1 are mixed, so writing fails before any match is attempted.
        var ex = Assert.Throws<Exception>(() => GCVectorList.WriteToStream(mixed, new MemoryStream()));
        Assert.Contains("same dimension", ex.Message);
    }
}
