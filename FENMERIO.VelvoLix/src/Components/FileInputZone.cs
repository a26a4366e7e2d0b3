/*
 * Renders a file picker (an InputFile) next to a styled button, and screens each chosen file
 * before loading it. The file is rejected if it is over FileSizeLimit or fails an optional
 * content-type list or an optional extension list. If its name has unsupported characters, the
 * user is asked to confirm. A file that passes is copied whole into a MemoryStream, which goes
 * first to FileOpen and then, rewound, to OnFileOpenAndSelected together with the name. BusyState
 * is raised before the copy and lowered after both callbacks. Rejections and the rename question
 * are shown as browser dialogs through JS interop.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.IO;

namespace FENMERIO.VelvoLix.Components
{
    public class FileInputZone : ComponentBase
    {
        #region Properties
        [Parameter]
        public string ButtonClass { get; set; } = "btn btn-outline-primary"; 

        [Parameter]
        public string Icon { get; set; } = "bi bi-file-earmark-plus";

        [Parameter]
        public string Text { get; set; } 

        [Parameter]
        public string FileExtension { get; set; }

        [Parameter, EditorRequired]
        public EventCallback<MemoryStream> FileOpen { get; set; }

        [Parameter]
        public EventCallback<(MemoryStream file, string filename)> OnFileOpenAndSelected { get; set; }

        [Parameter]
        public EventCallback<bool> BusyState { get; set; }

        [Parameter]
        public long FileSizeLimit { get; set; } = 30 * 1024 * 1024;  //30MB

        [Parameter]
        public string FileInputSelected { get; set; }

        [Parameter]
        public string CssCustomClass { get; set; }

        [Parameter]
        public bool ValidateFileName { get; set; } = true;

        [Inject]
        public IJSRuntime JS { get; set; }
        
        public string FileInputKey { get; private set; } = Guid.NewGuid().ToString();
        public string FileInputValidExtension { get; set; }
        public string FileInputValidContentType { get; set; }
        public string FileInputLastFileName { get; private set; }

        public long FileInputMaxSize { get; set; } = 30 * 1024 * 1024;  //30MB
        #endregion

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "fileSelectZone " + CssCustomClass);

            builder.OpenComponent<InputFile>(2);
            // Created with this component as receiver, so the component re-renders once the
            // handler finishes, which is when a renewed FileInputKey takes effect.
            builder.AddComponentParameter(3, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFileSelection));
            builder.SetKey(FileInputKey);
            builder.CloseComponent();

            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "class", ButtonClass);
            builder.OpenElement(6, "i");
            builder.AddAttribute(7, "class", Icon);
            builder.CloseElement();
            builder.OpenElement(8, "span");
            builder.AddContent(9, Text);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        private void AlertThenForget(string prompt)
        {
            // The returned task is not awaited, so the handler goes on and returns without waiting
            // for the user to close the dialog.
            JS.InvokeVoidAsync("alert", prompt);

        }
        #region Upload stuff
        private async Task OnFileSelection(InputFileChangeEventArgs e)
        {
            var file = e.File;

            if (file.Size > FileSizeLimit)
            {
                // Only sizes strictly above the limit are rejected. The default of 31,457,280
                // bytes divided by 1024.0 twice prints as "File Size Limit is 30MB".
                AlertThenForget($"File Size Limit is {FileSizeLimit / 1024.0 / 1024.0}MB");
                return;
            }
            // A null list skips this check. Otherwise the list is lowercased and split on commas,
            // with empty entries dropped. The browser-reported type must then equal one entry
            // exactly, with no trimming, so "image/png,image/jpeg" accepts "image/png".
            if (FileInputValidContentType is not null &&
                !FileInputValidContentType.ToLowerInvariant().Split(',',StringSplitOptions.RemoveEmptyEntries).Any(typ => typ == file.ContentType))
            {
                AlertThenForget($"File type: {file.ContentType} is not supported");
                return;

            }
            // List and file name are both lowercased and matched with EndsWith, so ".csv,.xlsx"
            // accepts "Data.CSV". Only this rejection renews FileInputKey.
            if (FileInputValidExtension is not null &&
                !FileInputValidExtension.ToLowerInvariant().Split(',', StringSplitOptions.RemoveEmptyEntries).Any(ext => file.Name.ToLowerInvariant().EndsWith(ext)))
            {

                FileInputKey = Guid.NewGuid().ToString();
                AlertThenForget($"Only {FileInputValidExtension} is Supported.");
                return;
            }

            if (ValidateFileName)
            {
                //validate name
                var safeName = new string(file.Name.Trim().Select(c=>c is '_' or '-' or '.' ? c : char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray());

                // The trimmed name has each character other than '_', '-', '.' or an ASCII letter
                // or digit replaced by '-', so "my report(1).pdf" gives "my-report-1-.pdf". Any
                // difference from the name asks for confirmation, and cancelling stops before
                // anything is read. The name stored and passed on below remains file.Name.
                if (safeName != file.Name)
                {
                    if(!await JS.InvokeAsync<bool>("confirm", $"File name: '{file.Name}' contains unsupported special characters and was renamed to:\r\n'{safeName}'\r\nDo you want to continue?"))
                    {
                        return;
                    }
                }

            }

            FileInputLastFileName = file.Name;
            // Not awaited; the busy signal goes out before the file is read into memory.
            BusyState.InvokeAsync(true);
            using Stream stream = file.OpenReadStream(file.Size);
            // The stream above was opened with maxAllowedSize equal to the file's own size, which
            // lifts the InputFile default of 512,000 bytes. The whole file, up to FileSizeLimit,
            // is buffered here.
            MemoryStream ms = new MemoryStream();
            await stream.CopyToAsync(ms);

            // The stream is rewound before each callback so both receivers read from the start;
            // a stream the first receiver disposed can no longer seek and is passed on as it is.
            ms.Position = 0;
            await FileOpen.InvokeAsync((ms));
            if (ms.CanSeek) ms.Position = 0;
            await OnFileOpenAndSelected.InvokeAsync((ms, file.Name));
            // Reached only after both callbacks finish, so an exception from the copy or from a
            // callback skips it.
            BusyState.InvokeAsync(false);
        }
        #endregion
    }
}
