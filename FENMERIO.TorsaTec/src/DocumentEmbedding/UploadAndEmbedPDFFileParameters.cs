/*
 * Carries the inputs of one PDF upload-and-embed run. Each blob client method uses its explicit
 * blob name when set, otherwise a name Workspace derives from DocumentFileName. All three point
 * into the workspace's container, so Workspace must be set before any call.
 */
using Azure.Storage.Blobs;
using FENMERIO.TorsaTec.Workspace;

namespace FENMERIO.TorsaTec.DocumentEmbedding;
using static FENMERIO.TorsaTec.GCOpenAIPlatform;

public class UploadAndEmbedPDFFileParameters
{
    /// <summary>
    /// These defaults apply when the caller gives no session or user id.
    /// </summary>
    public string SessionId { get; set; } = "(not pvodided)";
    public string UserId { get; set; } = "(not pvodided)";

    public ContainerInfo Workspace { get; set; }
    public MemoryStream PdfStream { get; set; }
    public string DocumentFileName { get; set; }

    public string? AppId { get; set; }
    public ProgressUpdateCallback ProgressUpdate { get; set; }
    public string? JsonBlobName { get; set; }
    public string? AnalysisJsonBlobName { get; set; }
    public string? PdfBlobName { get; set; }
    public bool UsePageInsteadOfSection { get; set; }
    public bool ClearExistingAnalysis { get; set; }

    public BlobClient GetJsonBlobClient()
    {
        // Only null falls back to the derived name; an empty string counts as a set name.
        string blobName = this.JsonBlobName ?? this.Workspace.GetDocumentJsonBlobName(this.DocumentFileName);
        return this.Workspace.GetContainerClient().GetBlobClient(blobName);
    }
    public BlobClient GetAnalysisJsonBlobClient()
    {
        string blobName = this.AnalysisJsonBlobName ?? this.Workspace.GetDocumentAnalysisJsonBlobName(this.DocumentFileName);
        return this.Workspace.GetContainerClient().GetBlobClient(blobName);
    }
    public BlobClient GetPdfBlobClient()
    {
        string blobName = this.PdfBlobName ?? this.Workspace.GetDocumentBlobName(this.DocumentFileName);
        return this.Workspace.GetContainerClient().GetBlobClient(blobName);
    }
}
