/*
 * Builds blob clients, blob names and shareable URLs for a published document container by
 * appending the SAS token to the container URL. It also encodes page references as
 * "torsatec-documining/{scope}/files/{name}.pdf/{page}" and splits them back into workspace key,
 * file name and page. File names lose their extension, and file paths always end in .pdf, so
 * "a.docx" and "a.pdf" point at the same blob.
 */
using System;
using System.IO;
using Azure.Storage.Blobs;

namespace FENMERIO.TorsaTec.Documining
{
    public class DocuMiningDeploymentContainer
    {
        public string ContainerUrl { get; set; }
        public string SASToken { get; set; }
        public DateTimeOffset ExpiresOn { get; set; }

        /// <summary>
        /// Splitting the example reference on '/' gives 0 the prefix, 1 "hr", 2 "files", 3 "a.pdf"
        /// and 4 "2", so the returned file name carries .pdf. Fewer than five parts throws
        /// IndexOutOfRangeException, and a non-numeric page throws FormatException.
        /// </summary>
        public static (string workspaceKey, string sourceFileName, int page) ExtractDocuminingReference(string documentReference)
        {
            string[] referenceParts = documentReference.Split('/');
            return (referenceParts[1], referenceParts[3], int.Parse(referenceParts[4]));
        }

        /// <summary>
        /// Example: scope "hr", doc "a.docx", page 2 gives "torsatec-documining/hr/files/a.pdf/2". A
        /// slash in scope shifts the parts that the extraction method reads.
        /// </summary>
        public static string EncodeDocuminingReference(string scope, string docFileName, int page)
        {
            string blobName = GetFileBlobName(scope, docFileName);
            return $"torsatec-documining/{blobName}/{page}";
        }

        public BlobContainerClient GetBlobContainerClient()
        {
            // The token is concatenated as-is, so it must begin with '?' to form the query string.
            // A new client is built on every call.
            return new BlobContainerClient(new Uri(ContainerUrl + SASToken));
        }

        public BlobClient GetBlobClient(string blobName)
        {
            return GetBlobContainerClient().GetBlobClient(blobName);
        }

        private static string GetFileBlobName(string scope, string docName)
        {
            string docNameWithoutExt = Path.GetFileNameWithoutExtension(docName);

            return scope + "/" + "files" + "/" + docNameWithoutExt + ".pdf";
        }

        private string GetPageThumbBlobName(string scope, string docName, int page)
        {
            string docNameWithoutExt = Path.GetFileNameWithoutExtension(docName);
            return $"{scope}/pagethumbnail/{docNameWithoutExt}/{docNameWithoutExt}-{page}.jpg";
        }

        public string GetFileUrl(string scope, string docName, int? page)
        {
            string docNameWithoutExt = Path.GetFileNameWithoutExtension(docName);
            // Only the file name is escaped; scope goes in raw, so its slashes remain path
            // separators.
            docNameWithoutExt = Uri.EscapeDataString(docNameWithoutExt);
            // For example, page 3 appends "#page=3" after the token, and null appends nothing.
            string pageAnchor = page == null ? "" : $"#page={page}";
            return $"{ContainerUrl}/{scope}/files/{docNameWithoutExt}.pdf{SASToken}{pageAnchor}";
        }

        public string GetPageThumbUrl(string scope, string docName, int page)
        {
            return ContainerUrl + "/" + GetPageThumbBlobName(scope, docName, page) + SASToken;
        }
    }
}
