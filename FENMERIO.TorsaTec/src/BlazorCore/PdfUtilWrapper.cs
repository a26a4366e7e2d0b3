using System.Threading.Tasks;
using Microsoft.JSInterop;

namespace FENMERIO.TorsaTec.BlazorCore
{
    /// <summary>
    /// Drives the object returned by pdfHandling() of /js/pdfutil.js for one PDF file.
    /// </summary>
    public class PdfUtilWrapper
    {
        private readonly IJSObjectReference _pdfHandler;
        private readonly byte[] _data;

        public PdfUtilWrapper(IJSObjectReference pdfHandler, byte[] data)
        {
            _pdfHandler = pdfHandler;
            _data = data;
        }

        /// <summary>
        /// Hands the file to the handler; the bytes arrive in JS as a Uint8Array.
        /// </summary>
        public async Task LoadPDFData()
        {
            await _pdfHandler.InvokeVoidAsync("loadPdfData", _data);
        }

        /// <summary>
        /// Draws the 1-based page into the canvas element with the given id.
        /// </summary>
        public async Task ShowPageThumbnail(int page, double scale, string canvasId)
        {
            await _pdfHandler.InvokeVoidAsync("showPageThumbnail", page, scale, canvasId);
        }
    }
}
