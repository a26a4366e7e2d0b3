/*
 * Maps a scope and document file name to blob names in a workspace container: a JSON file, the
 * PDF, a cover thumbnail and per-page thumbnails, each under the scope as a path prefix. URL
 * methods join ContainerUrl, "/", the blob name and SASToken without escaping. Client methods
 * build a container client from ContainerUrl plus SASToken.
 */
using System;
using System.IO;
using System.Web;
using Azure.Storage.Blobs;

namespace FENMERIO.TorsaTec.Documining
{
    public class DocuMiningWorkSpaceContainer
    {
        public string ContainerUrl { get; set; }
        public string SASToken { get; set; }
        public DateTimeOffset ExpiresOn { get; set; }

        public BlobContainerClient GetBlobContainerClient()
        {
            return new BlobContainerClient(new Uri(ContainerUrl + SASToken));
        }

        public BlobClient GetBlobClient(string blobName)
        {
            return GetBlobContainerClient().GetBlobClient(blobName);
        }

        public string GetJsonBlobName(string scope, string docName)
        {
            // The extension is dropped, so "a.docx" and "a.pdf" in scope "hr" both give
            // "hr/a.json".
            string docNameWithoutExt = Path.GetFileNameWithoutExtension(docName);

            return scope + "/" + docNameWithoutExt + ".json";
        }

        public string GetFileBlobName(string scope, string docName)
        {
            string docNameWithoutExt = Path.GetFileNameWithoutExtension(docName);

            return scope + "/" + "files" + "/" + docNameWithoutExt + ".pdf";
        }

        public string GetThumbBlobName(string scope, string docName)
        {
            string docNameWithoutExt = Path.GetFileNameWithoutExtension(docName);

            return scope + "/" + "thumbnail" + "/" + docNameWithoutExt + ".jpg";
        }

        public string GetPageThumbBlobName(string scope, string docName, int page)
        {
            string docNameWithoutExt = Path.GetFileNameWithoutExtension(docName);

            // For example, scope "hr", "a.docx" and page 2 give "hr/pagethumbnail/a/a-2.jpg".
            return $"{scope}/pagethumbnail/{docNameWithoutExt}/{docNameWithoutExt}-{page}.jpg";
        }

        public string GetThumbUrl(string scope, string docName)
        {
            return ContainerUrl + "/" + GetThumbBlobName(scope, docName) + SASToken;
        }

        public string GetJsonUrl(string scope, string docName)
        {
            return ContainerUrl + "/" + GetJsonBlobName(scope, docName) + SASToken;
        }

        public string GetFileUrl(string scope, string docName)
        {
            // Unlike the deployment container's GetFileUrl, the name is not URL-escaped and no
            // page anchor is added.
            return ContainerUrl + "/" + GetFileBlobName(scope, docName) + SASToken;
        }
    }
}
