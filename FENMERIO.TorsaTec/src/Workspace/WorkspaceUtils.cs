/*
 * Uploads a memory stream as a blob via the container's SAS URL, first rejecting tokens within
 * five minutes of expiry, then sets user and session metadata and inline content headers. The
 * returned URL omits the SAS token, so callers need the container's token to read the blob.
 */
using System;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Sentry;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace FENMERIO.TorsaTec.Workspace
{
    public static class WorkspaceUtils
    {
        public static async Task<string> SaveFile(this ContainerInfo container,MemoryStream ms, string contentType, string file, string userObjectId, string sessionId)
        {

            // Example: with ExpiresOn at 12:00, any call from 11:55 UTC onward throws.
            if (DateTimeOffset.UtcNow > container.ExpiresOn.AddMinutes(-5))
            {
                throw new Exception("User Storage Token was expired");

            }

            SentrySdk.AddBreadcrumb("Saving Data to container", data: Util.GetDict(new { container.ContainerName, file }));
            string sasUrl = $"{container.ContainerUrl}/{file}{container.SASToken}";

            // Rewind so the upload reads from the start after the caller's writes.
            ms.Position = 0;
            BlockBlobClient blobClient = new BlockBlobClient(new Uri(sasUrl));
            await blobClient.UploadAsync(ms, new BlobUploadOptions());

            // Then you can proceed to set metadata
            await blobClient.SetMetadataAsync(Util.GetDict(new { userId = userObjectId, sessionId }));

            await blobClient.SetMetadataAsync(new Dictionary<string, string> { { "userId", userObjectId }, { "sessionId", sessionId } });
            await blobClient.SetHttpHeadersAsync(new BlobHttpHeaders { ContentType = contentType, ContentDisposition = "inline" });
            return container.ContainerUrl + "/" + file;
        }
    }
}
