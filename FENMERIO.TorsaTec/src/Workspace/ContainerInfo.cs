using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace FENMERIO.TorsaTec.Workspace
{
    /// <summary>
    /// Holds one container's address and access token; Files is taken as given, and every URL built
    /// here appends SASToken directly, so it must start with "?".
    /// </summary>
    public record ContainerInfo(string ContainerName, string ContainerUrl, string SASToken,List<string> Files, DateTimeOffset ExpiresOn)
    {
        public const string FileInventoryPath = "fileinventory";
        public const string PdfFilesPath = "fileinventory/files";
        public const string ThumbnailPath = "fileinventory/thumbnail";

        /// <summary>
        /// Document File URL
        /// </summary>
        /// <param name="docFileName"></param>
        /// <returns></returns>
        public string GetDocumentUrl(string docFileName)
        {
            // Only the base name is kept, so "report.docx" and "report.pdf" both map to
            // "fileinventory/files/report.pdf".
            return $"{ContainerUrl}/{PdfFilesPath}/{Path.GetFileNameWithoutExtension(docFileName)}.pdf{SASToken}";
        }

        /// <summary>
        /// Document Related Json 
        /// </summary>
        /// <param name="docFileName"></param>
        /// <returns></returns>
        public string GetJsonUrl(string docFileName)
        {
            return $"{ContainerUrl}/{FileInventoryPath}/{Path.GetFileNameWithoutExtension(docFileName)}.json{SASToken}";
        }

        /// <summary>
        /// Document Related AI Json (AI Process)
        /// </summary>
        /// <param name="docFileName"></param>
        /// <returns></returns>
        public string GetDocumentAnalysisJsonUrl(string docFileName)
        {
            // Shares the base name with the plain json, so IsEmbededDocument must exclude this
            // suffix explicitly.
            return $"{ContainerUrl}/{FileInventoryPath}/{Path.GetFileNameWithoutExtension(docFileName)}.docintel.json{SASToken}";
        }

        /// <summary>
        /// The Thubmnail at page 1
        /// </summary>
        /// <param name="docFileName"></param>
        /// <returns></returns>
        public string GetThubmnailUrl(string docFileName)
        {
            return $"{ContainerUrl}/{ThumbnailPath}/{Path.GetFileNameWithoutExtension(docFileName)}.jpg{SASToken}";
        }

        /// <summary>
        /// The Document file Blob Name in the Container without SasToken
        /// </summary>
        /// <param name="docFileName"></param>
        /// <returns></returns>
        public string GetDocumentBlobName(string docFileName)
        {
            // Same name rule as GetDocumentUrl but without container address or token, for use
            // with a container client.
            return $"{PdfFilesPath}/{Path.GetFileNameWithoutExtension(docFileName)}.pdf";
        }
        /// <summary>
        /// The Document Json Blob Name in the container withou SASToken
        /// </summary>
        /// <param name="docFileName"></param>
        /// <returns></returns>
        public string GetDocumentJsonBlobName(string docFileName) { 
         
            return $"{FileInventoryPath}/{Path.GetFileNameWithoutExtension(docFileName)}.json";
        }

        /// <summary>
        /// The Document AI Json Blob Name in the container withou SASToken
        /// </summary>
        /// <param name="docFileName"></param>
        /// <returns></returns>
        public string GetDocumentAnalysisJsonBlobName(string docFileName)
        {

            return $"{FileInventoryPath}/{Path.GetFileNameWithoutExtension(docFileName)}.docintel.json";
        }

        /// <summary>
        /// The Document Thumbnail Blob Name in the container withou SASToken
        /// </summary>
        /// <param name="docFileName"></param>
        /// <returns></returns>
        public string GetThubmnailBlobName(string docFileName)
        {

            return $"{ThumbnailPath}/{Path.GetFileNameWithoutExtension(docFileName)}.jpg";
        }
        public Azure.Storage.Blobs.BlobContainerClient GetContainerClient() {

            // Each call builds a new client from the token URL, so it stops working once the token
            // expires.
            return new Azure.Storage.Blobs.BlobContainerClient(new Uri(ContainerUrl + SASToken));
        }
        public string GetFullUrl(string blobName) { 
        
            return ContainerUrl + "/" + blobName + SASToken;
        }

        public async Task<bool> CheckFileExists(string blobName) { 
            var client = GetContainerClient();


            var blobClient = client.GetBlobClient(blobName);

            return (await blobClient.ExistsAsync()).Value;
            
        }

        /// <summary>
        /// Matches "fileinventory/x.json" but not "fileinventory/x.docintel.json"; the prefix check
        /// also accepts paths under "fileinventory/files" or "fileinventory/thumbnail" ending in
        /// ".json".
        /// </summary>
        public static bool IsEmbededDocument(string blobName) { 
        
            return blobName.StartsWith(FileInventoryPath) && blobName.EndsWith(".json") && !blobName.EndsWith(".docintel.json");
        }
        /// <summary>
        /// Filters the Files snapshot only; blobs added after this record was built are not seen.
        /// </summary>
        public IEnumerable<string> GetAvailableDocuments() {
            return Files.Where(x=>IsEmbededDocument(x));
        }
    }
}
