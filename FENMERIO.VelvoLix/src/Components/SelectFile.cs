/*
 * Renders an InputFile with an icon and hands the picked file's bytes to FileSelected. The content
 * type is checked against ValidContentTypes first. The file may then be re-encoded by the browser
 * as a JPEG no wider or taller than MaxWidth, and is then checked against MaxFileSize. On any
 * failure the first tuple element carries the error text, the flag is true and the content is
 * null. On success the first element is empty and the flag false.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace FENMERIO.VelvoLix.Components
{
    public class SelectFile : ComponentBase
    {
        string _inputFileKey = Guid.NewGuid().ToString();

        [Parameter]
        public string? IconName { get; set; } = "bi-plus-circle";

        [Parameter]
        public long MaxFileSize { get; set; } = 1024 * 500;

        [Parameter]
        public string? ValidContentTypes { get; set; } = "image/png,image/jpeg,image/jpg";

        [Parameter]
        public bool IsUseBrowserResize { get; set; } = true;

        [Parameter]
        public int MaxWidth { get; set; } = 512;

        [Parameter]
        public EventCallback<(string filename, bool hasError, byte[] content)> FileSelected { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "file-input-zone");

            builder.OpenComponent<InputFile>(2);
            builder.AddComponentParameter(3, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFileSelection));
            builder.SetKey(_inputFileKey);
            builder.CloseComponent();

            builder.OpenElement(4, "i");
            builder.AddAttribute(5, "class", "bi " + IconName);
            builder.CloseElement();

            builder.CloseElement();
        }

        private async Task OnFileSelection(InputFileChangeEventArgs e)
        {
            var file = e.File;

            // The list is split on commas without trimming and compared case-sensitively. This
            // runs on the original file, before any resize.
            if (!ValidContentTypes.Split(',').Any(ct => ct == file.ContentType))
            {
                // Not awaited; the handler returns as soon as the callback starts.
                FileSelected.InvokeAsync(("Not a valid content type", true, null));
                return;
            }

            if (IsUseBrowserResize)
            {
                // The browser scales the image to fit within MaxWidth by MaxWidth, keeping the
                // aspect ratio, so 2048×1024 becomes 512×256 at the default. The size check below
                // then applies to this converted file.
                file = await file.RequestImageFileAsync("image/jpeg", MaxWidth, MaxWidth);
            }

            if (file.Size > MaxFileSize)
            {
                FileSelected.InvokeAsync(("Fle size over limit", true, null));
                return;
            }

            // The array is sized to the file and the MemoryStream wraps it at fixed capacity, so
            // the copy fills it in place. The size check above keeps file.Size within the
            // MaxFileSize passed to OpenReadStream.
            byte[] fileContent = new byte[file.Size];

            using var ms = new MemoryStream(fileContent);

            using var stream = file.OpenReadStream(MaxFileSize);
            await stream.CopyToAsync(ms);

            await FileSelected.InvokeAsync((string.Empty, false, fileContent));
        }

    }
}
