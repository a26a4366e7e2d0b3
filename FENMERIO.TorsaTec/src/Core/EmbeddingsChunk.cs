/*
 * Chunks carry their vector in two forms: a compact Base64 string for storage and a decompressed
 * array for scoring. Compress and Decompress convert between them, and Magnitude and
 * CosineSimilarity do the math. The instance CosineSimilarity decompresses both chunks on demand
 * before comparing them, and each chunk keeps its vector and magnitude for later calls.
 */
using System;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;

namespace FENMERIO.TorsaTec.Core
{
    /// <summary>
    /// One embedded piece of content. Base64EncodedEmbeddings is the stored form of the vector:
    /// Base64 of the GZip-compressed little-endian float32 values. Decompress fills Embeddings and
    /// EmbeddingsMagnitude from it.
    /// </summary>
    public class EmbeddingsChunk
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string ContentKey { get; set; }
        public string ContentType { get; set; }
        public int ContentSourcePage { get; set; }
        public int ContentSourcePageEnd { get; set; }
        public string OriginalContent { get; set; }
        public string Chunk { get; set; }
        public bool IsHiddenFromSearch { get; set; }
        public double[] BoundingRegionPolygon { get; set; }
        public string Base64EncodedEmbeddings { get; set; }
        public double[] Embeddings { get; set; }
        public double? EmbeddingsMagnitude { get; set; }

        /// <summary>
        /// Values are narrowed to float32, so a round trip returns float precision. The inner using
        /// must close first so that GZip writes its footer before ToArray, which still works on the
        /// closed stream.
        /// </summary>
        public static string Compress(double[] vector)
        {
            using var output = new MemoryStream();
            using (var zip = new GZipStream(output, CompressionLevel.Optimal))
            using (var writer = new BinaryWriter(zip))
            {
                foreach (var v in vector)
                {
                    writer.Write((float)v);
                }
            }
            return Convert.ToBase64String(output.ToArray());
        }

        public static double[] Decompress(string base64)
        {
            using var zip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress);
            using var raw = new MemoryStream();
            zip.CopyTo(raw);
            var bytes = raw.ToArray();
            // Trailing bytes short of four are dropped; for example, 6144 decompressed bytes give
            // 1536 values.
            var vector = new double[bytes.Length / sizeof(float)];
            for (int i = 0; i < vector.Length; i++)
            {
                vector[i] = BitConverter.ToSingle(bytes, i * sizeof(float));
            }
            return vector;
        }

        /// <summary>
        /// Fills in only what is missing, so repeated calls do no work; it also computes the
        /// magnitude when Embeddings was set directly.
        /// </summary>
        public void Decompress()
        {
            if (Embeddings == null && !string.IsNullOrEmpty(Base64EncodedEmbeddings))
            {
                Embeddings = Decompress(Base64EncodedEmbeddings);
            }
            if (Embeddings != null && EmbeddingsMagnitude == null)
            {
                EmbeddingsMagnitude = Magnitude(Embeddings);
            }
        }

        public void ClearEmbedding()
        {
            Embeddings = null;
            EmbeddingsMagnitude = null;
            Base64EncodedEmbeddings = null;
        }

        /// <summary>
        /// For example, [3, 4] gives sqrt(9 + 16) = 5.
        /// </summary>
        public static double Magnitude(double[] vector)
        {
            double sum = 0;
            foreach (var v in vector)
            {
                sum += v * v;
            }
            return Math.Sqrt(sum);
        }

        /// <summary>
        /// Sums over the shorter vector's length; for example, [1, 0] and [1, 1] with magnitudes 1
        /// and 1.414 give 1 / 1.414 ≈ 0.707.
        /// </summary>
        public static double CosineSimilarity(double[] a, double[] b, double magA, double magB)
        {
            double dot = 0;
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                dot += a[i] * b[i];
            }
            return dot / (magA * magB);
        }

        /// <summary>
        /// A chunk that was not embedded (a figure, or text too short to search) has no vector and
        /// scores 0, as its callers compare the query with every chunk of a document.
        /// </summary>
        public double CosineSimilarity(EmbeddingsChunk other)
        {
            Decompress();
            other.Decompress();
            // After Decompress, a non-null vector always has its magnitude, so .Value below is
            // set.
            if (Embeddings == null || other.Embeddings == null) return 0;
            return CosineSimilarity(Embeddings, other.Embeddings, EmbeddingsMagnitude.Value, other.EmbeddingsMagnitude.Value);
        }
    }
}
