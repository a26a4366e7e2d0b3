/*
 * Serves a signed-in page at /cms/... that edits one stored page with a browser editor module and
 * saves it to a shared workspace container. On load it opens the workspace for this page's
 * session, reads the page's JSON file if there is one, and starts the JS module with that data and
 * a reference back to this component. The script then calls ContentChanged to store the whole
 * document and AttachFile to upload images under the page's attachments folder. ContainerInfo,
 * SESSION_ID and PageRoute are shared by all of these steps, so the callbacks depend on
 * OnPageLoaded having finished first.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Newtonsoft.Json.Linq;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.BlazorCore;
using FENMERIO.TorsaTec.Workspace;
using System.IO;
using static System.Net.Mime.MediaTypeNames;

namespace FENMERIO.VelvoLix.Pages.Apps
{
    /// <summary>
    /// The catch-all parameter keeps slashes, so /cms/docs/intro gives PageRoute "docs/intro".
    /// </summary>
    [Route("/cms/{*pageRoute}")]
    public class Cms : BaseBlazorPage
    {
        private const string APP_ID = "CMS";
        public const string WORKSPACE_NAME = "askmex-data-cms";

        /// <summary>
        /// One id per page instance, passed to the workspace access call and to every save.
        /// </summary>
        private string SESSION_ID = Guid.NewGuid().ToString();
        public DateTime LastSave { get; set; } = DateTime.UtcNow;
        private IJSObjectReference _CMS;

        public ContainerInfo ContainerInfo { get; set; }
        public JObject PageContent { get; set; }

        [Parameter]
        public string PageRoute { get; set; }

        public string PageCMSFile
        {
            get
            {
                // For PageRoute "docs/intro" this is "docs/intro.editorjs.json".
                return PageRoute + ".editorjs.json";
            }
        }

        public string PageCMSFolderPrefix
        {
            get
            {
                // For PageRoute "docs/intro" this is "attachments/docs/intro/", and each
                // attachment name is appended to it.
                return "attachments/" + PageRoute + "/";
            }
        }

        protected override bool RequireSignIn
        {
            get
            {
                return true;
            }
        }

        protected override void OnInitialized()
        {
            // The spinner shows until the editor starts; if either failure path returns early,
            // IsBusy stays true.
            IsBusy = true;

            // The module key registered here is the one read back in OnPageLoaded to start the
            // editor.
            _JSModules.Add("/js/cms.js", null);
        }

        protected override async Task OnPageLoaded()
        {
            // Both clients get the current access token before the workspace call that needs it.
            GCOpenAIPlatform.Instance.UserToken = _AccessToken.Value;
            AskMeXGateKeeperClient.Instance.AccessToken = _AccessToken.Value;

            try
            {
                ContainerInfo = await AskMeXGateKeeperClient.Instance.AccessWorkspace(APP_ID, SESSION_ID, WORKSPACE_NAME);
            }
            catch (Exception err)
            {
                Sentry.SentrySdk.CaptureException(err);

                await Alert("User do not have access to this feature. Message: " + FrontendUtil.GetMessage(err));

                // forceLoad true makes this a full browser navigation to the home page.
                NavigationManager.NavigateTo("/", true);
                return;
            }

            var jso = _JSModules["/js/cms.js"];

            // The editor gets an empty JSON object when no stored file is found.
            var existingData = "{}";

            try
            {
                // Only a page not saved yet starts empty.
                if (await ContainerInfo.CheckFileExists(PageCMSFile))
                {
                    existingData = await FrontendUtil.GetString(ContainerInfo, PageCMSFile);
                }
            }
            catch (Exception err)
            {
                Console.WriteLine(err);

                // The editor is not started, so its autosave cannot overwrite the stored page.
                await Alert("The page could not be loaded. Message: " + FrontendUtil.GetMessage(err));
                return;
            }

            var dotnetRef = DotNetObjectReference.Create(this);
            // Calls the module export named by APP_ID with the stored JSON; the script uses
            // dotnetRef to call the JSInvokable methods below.
            _CMS = await jso.InvokeAsync<IJSObjectReference>(APP_ID, existingData, dotnetRef);

            // Both references are kept so they are disposed together with the page.
            _DisposablesAsync.Add(_CMS);
            _Disposables.Add(dotnetRef);

            IsBusy = false;
        }

        [JSInvokable]
        public async void ContentChanged(string contentJson)
        {
            try
            {
                // save file now
                var user = await AuthenticationStateProvider.GetAuthenticationStateAsync();

                var jo = JObject.Parse(contentJson);
                // The signed-in user's name is written into the document, replacing any "user"
                // value sent by the script, and the whole file is rewritten on every change.
                jo["user"] = user.User.Identity.Name;

                var mem = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(jo.ToString()));
                await FrontendUtil.SaveFile(ContainerInfo, mem, "text/json", PageCMSFile
                    , AuthenticationStateProvider, SESSION_ID);

                LastSave = DateTime.UtcNow;

                StateHasChanged();
            }
            catch (Exception err)
            {
                Sentry.SentrySdk.CaptureException(err);

                // The alert is not awaited, so a failed save does not hold up this callback.
                AlertThenForget("The page could not be saved. Message: " + FrontendUtil.GetMessage(err));
            }
        }

        [JSInvokable]
        public async Task<object> AttachFile(byte[] data, string fileName, string mimeType)
        {
            var uri = string.Empty;
            // Throws ArgumentException for an unusable name, which reaches the JS caller as a
            // failed call.
            fileName = GetAttachmentName(fileName);
            // GIFs are stored unchanged; the check is case-sensitive, so "a.GIF" takes the resize
            // path.
            if (fileName.EndsWith(".gif"))
            {
                using (var mem = new MemoryStream(data))
                {
                    uri = await FrontendUtil.SaveFile(ContainerInfo, mem, "image/gif"
                        , PageCMSFolderPrefix + fileName
                        , AuthenticationStateProvider, SESSION_ID);
                }
            }
            else
            {
                // When the resize returns null, the original bytes are saved with the caller's
                // MIME type; otherwise the result is saved as WebP, so "photo.png" becomes
                // "attachments/docs/intro/photo.png.webp".
                var resized = FrontendUtil.EnsureImageSize(data, 1280);
                if (resized == null)
                {
                    var mem = new MemoryStream(data);
                    uri = await FrontendUtil.SaveFile(ContainerInfo, mem, mimeType
                        , PageCMSFolderPrefix + fileName, AuthenticationStateProvider, SESSION_ID);

                    mem.Dispose();
                }
                else
                {
                    uri = await FrontendUtil.SaveFile(ContainerInfo, resized, "image/webp"
                        , PageCMSFolderPrefix + fileName + ".webp", AuthenticationStateProvider, SESSION_ID);

                    resized.Dispose();
                }
            }

            // success and file.url form the upload reply the Editor.js image tool reads.
            return new
            {
                success = 1,
                file = new
                {
                    url = uri
                }
            };
        }

        private static string GetAttachmentName(string fileName)
        {
            // Backslashes become slashes so directory parts are stripped on any OS:
            // "..\\..\\x.png" gives "x.png", while null or "" gives "" and throws.
            var name = Path.GetFileName((fileName ?? string.Empty).Replace('\\', '/'));
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..")
            {
                throw new ArgumentException("Invalid attachment file name.", nameof(fileName));
            }

            return name;
        }

        [JSInvokable]
        public async Task<object> AttachUrl(string url)
        {
            var resp = string.Empty;

            return new
            {
                success = 0,
                file = new
                {
                    url = resp
                }
            };
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals, so the spinner branch keeps stable numbering
            // whether or not it is rendered.
            builder.OpenComponent<FENMERIO.VelvoLix.Components.CommonMenu>(0);
            builder.CloseComponent();
            builder.AddMarkupContent(1, "\r\n\r\n");
            builder.OpenElement(2, "section");
            builder.AddAttribute(3, "class", "slider-one");
            builder.AddAttribute(4, "id", "cms-content");
            if (IsBusy)
            {
                builder.OpenComponent<BlazorBootstrap.Spinner>(5);
                builder.AddComponentParameter(6, "Type", BlazorBootstrap.SpinnerType.Dots);
                builder.AddComponentParameter(7, "Class", "me-3");
                builder.AddComponentParameter(8, "Color", BlazorBootstrap.SpinnerColor.Dark);
                builder.CloseComponent();
            }
            // The editor holder div is always rendered, even while busy, so the script has an
            // element to mount into.
            builder.AddMarkupContent(9, "<div id=\"editorjs\"></div>");
            builder.CloseElement();
            builder.AddMarkupContent(10, "\r\n\r\n");
            builder.OpenComponent<FENMERIO.VelvoLix.Components.CommonFooter>(11);
            builder.CloseComponent();
        }
    }

}
