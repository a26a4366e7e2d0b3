/*
 * Builds blob names and URLs for a document's three blobs (its JSON, its PDF and its JPEG
 * thumbnail) from one document name, and opens a container client from the stored URL and SAS
 * token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Azure.Storage.Blobs;

namespace FENMERIO.TorsaTec.ConsultMe
{
    /// <summary>
    /// The user's own container: name.json, files/name.pdf and thumbnail/name.jpeg. Docs holds the
    /// JSON blob names; each helper takes a document name with or without its extension.
    /// </summary>
    public class ConsultMeContainer
    {
        public string ContainerUrl { get; set; }
        public string SASToken { get; set; }
        public DateTimeOffset ExpiresOn { get; set; }
        public List<string> Docs { get; set; } = new List<string>();

        /// <summary>
        /// The token is appended straight after the URL, with no separator added.
        /// </summary>
        public BlobContainerClient GetBlobContainerClient()
        {
            return new BlobContainerClient(new Uri(ContainerUrl + SASToken));
        }

        /// <summary>
        /// Path.GetFileNameWithoutExtension also drops folders, so "files/report.pdf" and
        /// "report.json" both give report.json here.
        /// </summary>
        public string GetJsonBlobName(string docName)
        {
            return Path.GetFileNameWithoutExtension(docName) + ".json";
        }

        public string GetFileBlobName(string docName)
        {
            return "files/" + Path.GetFileNameWithoutExtension(docName) + ".pdf";
        }

        public string GetThumbBlobName(string docName)
        {
            return "thumbnail/" + Path.GetFileNameWithoutExtension(docName) + ".jpeg";
        }

        /// <summary>
        /// Each URL is the container URL, a slash, the blob name, then the SAS token.
        /// </summary>
        public string GetJsonUrl(string docName)
        {
            return ContainerUrl + "/" + GetJsonBlobName(docName) + SASToken;
        }

        public string GetFileUrl(string docName)
        {
            return ContainerUrl + "/" + GetFileBlobName(docName) + SASToken;
        }

        public string GetThumbUrl(string docName)
        {
            return ContainerUrl + "/" + GetThumbBlobName(docName) + SASToken;
        }
    }
}
