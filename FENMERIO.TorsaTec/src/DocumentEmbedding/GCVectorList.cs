/*
 * Writes embedding vectors to a binary layout and scores them against a query chunk while reading
 * them back. The layout is a 12-byte header ("GCV", UInt16 dimension, UInt32 count, "VCG"), then
 * for each vector a length-prefixed id, its stored magnitude and dimension doubles. Both
 * WriteToStream overloads produce this layout; StreamingMatch parses it one vector at a time and
 * yields matches as it goes.
 */
using System.Text;
using FENMERIO.TorsaTec.Core;

namespace FENMERIO.TorsaTec.DocumentEmbedding;

public static class GCVectorList
{
    public struct GCVector
    {
        public string Id;
        public double Magnitude;
        public double[] Vector;
    }
    /// <summary>
    /// These use constants declared below; const values are fixed at compile time, so declaration
    /// order does not matter.
    /// </summary>
    private static readonly byte[] MAGIC_HEADER_BYTES = Encoding.ASCII.GetBytes(MAGIC_HEADER);
    private static readonly byte[] MAGIC_ENDHEADER_BYTES = Encoding.ASCII.GetBytes(MAGIC_ENDHEADER);
    private const string MAGIC_HEADER = "GCV";
    private const string MAGIC_ENDHEADER = "VCG";
    private const int HEADER_LENGTH = 12;
    private const int MAX_DIMENSION = 5000;
    private const int MAX_VECTORS = 1000000;  // 1 million max vectors


    /// <summary>
    /// Every vector is read to advance the stream, but similarity is computed only for ids idFilter
    /// accepts; a stored count of 0 yields nothing.
    /// </summary>
    public static async IAsyncEnumerable<(string, double)> StreamingMatch(Stream s, EmbeddingsChunk chunk, Func<string,bool> idFilter)
    {
        byte[] headerBuffer = new byte[HEADER_LENGTH];
        // A single read may return fewer than 12 bytes on network streams, so reads go on until the
        // header is full or the stream ends; a shorter stream leaves zeros and fails the check below.
        await s.ReadAtLeastAsync(headerBuffer, HEADER_LENGTH, throwOnEndOfStream: false);

        var rsMAGIC_HEADER = Encoding.ASCII.GetString(headerBuffer, 0, 3);
        var rsVectorDimension = BitConverter.ToUInt16(headerBuffer, 3);
        var rsVectorCount = BitConverter.ToUInt32(headerBuffer, 5);
        var rsMAGIC_ENDHEADER = Encoding.ASCII.GetString(headerBuffer, 9, 3);

        // The limits cap what a bad header can make the reader allocate: at most 5000 doubles per
        // vector and 1,000,000 vectors.
        if (rsMAGIC_HEADER != MAGIC_HEADER || rsMAGIC_ENDHEADER != MAGIC_ENDHEADER || rsVectorDimension > MAX_DIMENSION || rsVectorCount > MAX_VECTORS)
        {
            throw new InvalidDataException("Invalid header");
        }
        using BinaryReader reader = new BinaryReader(s, Encoding.UTF8, leaveOpen: true);
        for (int i = 0; i < rsVectorCount; i++)
        {
            var gcVector = Read(reader, rsVectorDimension);
            if (idFilter(gcVector.Id))
            {
                // When the chunk has no cached magnitude, it is recomputed for every yielded
                // match.
                yield return (
                    gcVector.Id,
                    EmbeddingsChunk.CosineSimilarity(
                        chunk.Embeddings, gcVector.Vector, chunk.EmbeddingsMagnitude ?? EmbeddingsChunk.Magnitude(chunk.Embeddings),
                        gcVector.Magnitude
                        )
                    );
            }
        }
    }


    public static void WriteToStream(List<GCVector> vectors, Stream s)
    {
        using BinaryWriter writer = new BinaryWriter(s, Encoding.UTF8, leaveOpen: true);
        // All checks run before any byte is written; an empty list throws on vectors[0].
        if (vectors[0].Vector.Length > MAX_DIMENSION || vectors.Count > MAX_VECTORS)
        {
            throw new Exception("Vector dimension or total vectors exceed limit");
        }
        if (!vectors.All(v => v.Vector.Length == vectors[0].Vector.Length))
        {
            throw new Exception("All vectors must have the same dimension");
        }

        writer.Write(MAGIC_HEADER_BYTES);
        // The dimension fits UInt16 because of the 5000 cap above; at 1536 dimensions each record
        // is the id plus 8 + 1536 × 8 = 12,296 bytes.
        writer.Write((UInt16)vectors[0].Vector.Length);
        writer.Write((UInt32)vectors.Count);
        writer.Write(MAGIC_ENDHEADER_BYTES);
        foreach (GCVector v in vectors)
        {
            Write(writer, v);
        }
        writer.Flush();
    }

    public static void WriteToStream(List<EmbeddingsChunk> chunks, Stream s)
    {
        var gcVectors = chunks.Select(emb => new GCVector
        {
            Id = emb.Id,
            Magnitude = emb.EmbeddingsMagnitude ?? EmbeddingsChunk.Magnitude(emb.Embeddings),
            Vector = emb.Embeddings
        }).ToList();
        WriteToStream(gcVectors, s);

    }

    private static void Write(BinaryWriter writer, GCVector gcVector)
    {
        // BinaryWriter prefixes the string with its length, which ReadString in Read depends on.
        writer.Write(gcVector.Id);
        writer.Write(gcVector.Magnitude);
        foreach (double value in gcVector.Vector)
        {
            writer.Write(value);
        }
    }

    private static GCVector Read(BinaryReader reader, int vectorDimension)
    {
        GCVector ret = new GCVector();

        ret.Id = reader.ReadString();
        ret.Magnitude = reader.ReadDouble();
        ret.Vector = new double[vectorDimension];
        for (int i = 0; i < vectorDimension; i++)
        {
            ret.Vector[i] = reader.ReadDouble();
        }

        return ret;
    }

}
