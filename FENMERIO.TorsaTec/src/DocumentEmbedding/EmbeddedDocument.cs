/*
 * Records one uploaded PDF with its page texts, embedding chunks and processing flags for
 * Newtonsoft serialization. Container is not serialized, so Url, JsonUrl and CoverUrl stay null
 * after loading until a container is assigned.
 */
using Azure.Storage.Blobs;
using FENMERIO.TorsaTec.Core;
using FENMERIO.TorsaTec.Workspace;
using Newtonsoft.Json;

namespace FENMERIO.TorsaTec.DocumentEmbedding;

public class EmbeddedDocument
{
    [JsonIgnore]
    public ContainerInfo Container { get; set; }
    public string OriginalFileName { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Drops the directory and last extension: "Report.v2.pdf" gives "Report.v2", the base name the
    /// container's URL builders receive.
    /// </summary>
    public string DocFileName => Path.GetFileNameWithoutExtension(OriginalFileName);
    public string Url => Container?.GetDocumentUrl(DocFileName);
    public string JsonUrl => Container?.GetJsonUrl(DocFileName);
    public string CoverUrl => Container?.GetThubmnailUrl(DocFileName);
    [JsonIgnore]
    public string TemporaryCoverUrl { get; set; }
    public DateTimeOffset LastModified { get; set; }
    public bool IsEmbeddingCompleted { get; set; }
    public bool IsDescriptionGenerated { get; set; }
    public string EmbeddingModel { get; set; } = "text-embedding-ada-002";
    public List<EmbeddingsChunk> Embeddings { get; set; } = new List<EmbeddingsChunk>();
    public List<string> PageContents { get; set; } = new List<string>();
    public string PdfHash { get; set; }
    public string DocumentIntelligenceJobId { get; set; }
    public int TotalPages { get; set; }
}
