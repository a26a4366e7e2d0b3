/*
 * Reads and writes an embeddings bundle as a zip archive with four entries: data.json holds
 * free-form JSON, chunk.json the chunk list with vectors stripped, vector.bin every vector
 * component as consecutive doubles, and magnitude.bin one double per chunk. Write builds the
 * archive in a MemoryStream, and its workspace overload uploads that stream to a blob. Read loads
 * the archive back and reattaches vectors and magnitudes to chunks purely by position. Chunk order
 * in chunk.json, vector.bin and magnitude.bin is the only link between a chunk and its numbers, so
 * all three come from one pass over the same list.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FENMERIO.TorsaTec.Core;
using FENMERIO.TorsaTec.Workspace;
using Azure.Storage.Blobs;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace FENMERIO.TorsaTec
{
    [Obsolete]
    public class GCVector
    {
        //
        // File Format:
        //
        // data.json
        // chunk.json
        // vector.bin
        // magnitude.bin
        //

        private const string FILE_DATAJSON = "data.json";
        private const string FILE_CHUNKJSON = "chunk.json";
        private const string FILE_VECTORBIN = "vector.bin";
        private const string FILE_MAGNITUDEBIN = "magnitude.bin";

        public GCVectorMeta MetaData { get; set; }

        public JToken JsonData { get; set; }

        public List<EmbeddingsChunk> EmbeddingsChunks { get; set; }

        /// <summary>
        /// Opens the blob as a read stream and hands it to the stream overload, which then owns it.
        /// </summary>
        public static async Task<GCVector> Read(ContainerInfo workspace, string blobName)
        {
            return await Read(await workspace.GetContainerClient().GetBlobClient(blobName).OpenReadAsync());
        }

        public static async Task<GCVector> Read(Stream s)
        {
            GCVector result = new GCVector();

            // ZipArchive is created without leaveOpen, so disposing it at the end of Read also
            // closes the source stream.
            using var zip = new ZipArchive(s, ZipArchiveMode.Read);

            // Parses a whole entry into a JToken, and throws when the entry is absent so a
            // truncated archive fails with a clear message.
            Func<string, JToken> JTokenFromZip = (string entryName) =>
            {
                var entry = zip.GetEntry(entryName) ?? throw new InvalidOperationException("Invalid GCVector file, missing " + entryName);
                using (var stream = entry.Open())
                using (var streamReader = new StreamReader(stream))
                using (var jsonTextReader = new JsonTextReader(streamReader))
                {
                    return JToken.Load(jsonTextReader);
                }
            };

            result.JsonData = JTokenFromZip(FILE_DATAJSON);
            result.EmbeddingsChunks = JTokenFromZip(FILE_CHUNKJSON).ToObject<List<EmbeddingsChunk>>();

            // The dimension is derived from the uncompressed entry length. For example, 24,576
            // bytes and 2 chunks give 24576 / 8 / 2 = 1536, and any leftover bytes are dropped by
            // integer division. With no chunks the dimension is 0, which avoids dividing by zero.
            var vectorEntry = zip.GetEntry(FILE_VECTORBIN) ?? throw new InvalidOperationException("Invalid GCVector file, missing vector.bin");
            // The file stores no dimension: it is the size of vector.bin over the chunk count.
            result.MetaData = new GCVectorMeta(null, result.EmbeddingsChunks.Count == 0 ? 0 : (int)(vectorEntry.Length / sizeof(double) / result.EmbeddingsChunks.Count));

            using (var stream = vectorEntry.Open())
            using (var reader = new BinaryReader(stream))
            {
                // Vectors are read back to back in chunk order, so each chunk takes the next
                // VectorDimension doubles.
                foreach (var e in result.EmbeddingsChunks)
                {
                    double[] embed = new double[result.MetaData.VectorDimension];
                    for (int i = 0; i < result.MetaData.VectorDimension; i++)
                    {
                        embed[i] = reader.ReadDouble();
                    }

                    e.Embeddings = embed;
                }
            }

            // Magnitudes are read as one double per chunk, in the same order as the chunks.
            using (BinaryReader r = new BinaryReader(zip.GetEntry(FILE_MAGNITUDEBIN).Open()))
            {
                for (int i = 0; i < result.EmbeddingsChunks.Count; i++)
                {
                    result.EmbeddingsChunks[i].EmbeddingsMagnitude = r.ReadDouble();
                }
            }

            return result;
        }

        /// <summary>
        /// Write leaves the MemoryStream positioned at its end, so Position is reset before upload;
        /// otherwise nothing would be sent. An existing blob is replaced.
        /// </summary>
        public static async Task Write(ContainerInfo workspace, string blobName, string embeddingModel, JToken? additionalData, List<EmbeddingsChunk> embeddingsChunks)
        {
            var client = workspace.GetContainerClient().GetBlobClient(blobName);
            var s = Write(embeddingModel, additionalData, embeddingsChunks);
            s.Position = 0;
            await client.UploadAsync(s, overwrite: true);
        }

        /// <summary>
        /// The zip is opened with leaveOpen so that disposing it finalises the archive but keeps
        /// the MemoryStream usable. The returned stream sits at its end, and the caller must rewind
        /// it.
        /// </summary>
        public static MemoryStream Write(string embeddingModel, JToken? additionalData, List<EmbeddingsChunk> embeddingsChunks)
        {
            var stream = new MemoryStream();
            var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);

            // A null payload becomes an empty JSON object, so data.json always holds parseable
            // JSON for Read.
            if (additionalData == null)
            {
                additionalData = JToken.FromObject(new { });
            }

            using (var streamWriter = new StreamWriter(zip.CreateEntry(FILE_DATAJSON, CompressionLevel.Optimal).Open()))
            {
                streamWriter.Write(additionalData.ToString());
                streamWriter.Flush();
            }

            List<double[]> embeds = new List<double[]>();
            List<double> mags = new List<double>();
            List<EmbeddingsChunk> newChunks = new List<EmbeddingsChunk>();

            foreach (var e in embeddingsChunks)
            {
                embeds.Add(e.Embeddings);
                // A magnitude is computed only when the chunk lacks one; a stored value is written
                // as is.
                if (e.EmbeddingsMagnitude == null)
                {
                    mags.Add(EmbeddingsChunk.Magnitude(e.Embeddings));
                }
                else
                {
                    mags.Add(e.EmbeddingsMagnitude.Value);
                }
                // The JSON round trip yields a separate chunk object, so clearing its embedding
                // keeps vectors out of chunk.json without touching the caller's chunks.
                var chunkCopy = JObject.FromObject(e).ToObject<EmbeddingsChunk>();
                chunkCopy.ClearEmbedding();
                newChunks.Add(chunkCopy);
            }

            using (var streamWriter = new StreamWriter(zip.CreateEntry(FILE_CHUNKJSON, CompressionLevel.Optimal).Open()))
            {
                streamWriter.Write(JsonConvert.SerializeObject(newChunks));
                streamWriter.Flush();
            }

            using (var binaryWriter = new BinaryWriter(zip.CreateEntry(FILE_MAGNITUDEBIN, CompressionLevel.Optimal).Open()))
            {
                foreach (double mag in mags)
                {
                    binaryWriter.Write(mag);
                }
                binaryWriter.Flush();
            }

            // Vectors are written flat with no length prefix, so Read can split them correctly
            // only when every vector has the same length.
            using (var binaryWriter = new BinaryWriter(zip.CreateEntry(FILE_VECTORBIN, CompressionLevel.Optimal).Open()))
            {
                foreach (double[] vector in embeds)
                {
                    foreach (double component in vector)
                    {
                        binaryWriter.Write(component);
                    }
                }
                binaryWriter.Flush();
            }

            // Disposing the archive writes the zip central directory. It must come before the
            // stream is returned, or the bytes would not form a readable zip.
            zip.Dispose();

            return stream;
        }


        /// <summary>
        /// EmbeddingModel is not stored in the archive, so metadata produced by Read always carries
        /// null here.
        /// </summary>
        public record GCVectorMeta(string EmbeddingModel, int VectorDimension);
    }
}
