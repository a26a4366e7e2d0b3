using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Authorization;
using FENMERIO.TorsaTec.OpenAI.Types;
using FENMERIO.TorsaTec.Workspace;
using Sentry;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace FENMERIO.TorsaTec.BlazorCore
{
    /// <summary>
    /// Workspace files and images for the pages; runs in the browser.
    /// </summary>
    public static class FrontendUtil
    {
        /// <summary>
        /// The message to show the user; gateway and model errors carry it in their ErrorDetail.
        /// </summary>
        public static string GetMessage(Exception ex)
        {
            return ex switch
            {
                AskMeXGateKeeperClient.GateKeeperException gk => gk.ErrorDetail?.Message ?? gk.Message,
                ExceptionWithErrorDetail ed => ed.ErrorDetail?.Message ?? ed.Message,
                _ => ex.Message
            };
        }

        public static async Task<string> GetString(ContainerInfo container, string blobName)
        {
            var result = await container.GetContainerClient().GetBlobClient(blobName).DownloadContentAsync();
            return result.Value.Content.ToString();
        }

        /// <summary>
        /// Stores the stream as the blob <paramref name="name"/>, tagged with the signed-in user and
        /// the session; returns the blob URL without a token.
        /// </summary>
        public static async Task<string> SaveFile(ContainerInfo container, MemoryStream ms, string contentType, string name,
            AuthenticationStateProvider authenticationStateProvider, string sessionId)
        {
            var userId = await GetUserId(authenticationStateProvider);
            return await container.SaveFile(ms, contentType, name, userId, sessionId);
        }

        /// <summary>
        /// Deletes a blob given by its name or by its URL in the container.
        /// </summary>
        public static async Task DeleteFile(ContainerInfo container, string name, AuthenticationStateProvider authenticationStateProvider)
        {
            var prefix = container.ContainerUrl + "/";
            if (name.StartsWith(prefix))
            {
                name = name.Substring(prefix.Length);
            }
            var query = name.IndexOf('?');
            if (query >= 0)
            {
                name = name.Substring(0, query);
            }

            var userId = await GetUserId(authenticationStateProvider);
            SentrySdk.AddBreadcrumb("Deleting file from container", data: Util.GetDict(new { container.ContainerName, name, userId }));

            await container.GetContainerClient().GetBlobClient(name).DeleteIfExistsAsync();
        }

        /// <summary>
        /// Asks the gateway to publish a file of the workspace.
        /// </summary>
        public static async Task DeployFile(ContainerInfo container, string file, string appId, string sessionId)
        {
            await AskMeXGateKeeperClient.Instance.PostJsonAsync("/api/AskMeGateKeeper_Workspaces_PublishFile",
                new PublishFileRequest { FileName = file, WorkspaceName = container.ContainerName },
                appId, sessionId);
        }

        /// <summary>
        /// A WebP copy narrowed to <paramref name="maxWidth"/>, or null when the image is not wider
        /// than that, so the caller keeps the original.
        /// </summary>
        public static MemoryStream EnsureImageSize(byte[] data, int maxWidth)
        {
            using var image = Image.Load(data);
            if (image.Width <= maxWidth)
            {
                return null;
            }

            return ToWebp(image, maxWidth);
        }

        /// <summary>
        /// Always a WebP copy, narrowed to <paramref name="maxWidth"/> when wider; the caller
        /// stores the result as a .webp file whatever the source format.
        /// </summary>
        public static MemoryStream EnsureImageSize(MemoryStream ms, int maxWidth)
        {
            ms.Position = 0;
            using var image = Image.Load(ms);
            return ToWebp(image, maxWidth);
        }

        private static MemoryStream ToWebp(Image image, int maxWidth)
        {
            if (image.Width > maxWidth)
            {
                // Height 0 keeps the aspect ratio.
                image.Mutate(x => x.Resize(maxWidth, 0));
            }

            var output = new MemoryStream();
            image.SaveAsWebp(output);
            output.Position = 0;
            return output;
        }

        private static async Task<string> GetUserId(AuthenticationStateProvider authenticationStateProvider)
        {
            var state = await authenticationStateProvider.GetAuthenticationStateAsync();
            return state.User?.FindFirst("sub")?.Value ?? state.User?.Identity?.Name ?? "N/A";
        }
    }
}
