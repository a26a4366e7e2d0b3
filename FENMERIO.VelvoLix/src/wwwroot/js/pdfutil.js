// PDF preview for the pages: pdfHandling() returns the object that PdfUtilWrapper drives.
const pdfjsLib = await import('/lib/pdfjs/pdf.min.mjs');
pdfjsLib.GlobalWorkerOptions.workerSrc = '/lib/pdfjs/pdf.worker.min.mjs';

export function pdfHandling() {
    let loading = null;
    let pdf = null;
    let rendering = null;
    let requested = 0;

    return {
        // data: the file's bytes (a Uint8Array).
        async loadPdfData(data) {
            if (loading) {
                await loading.destroy();
            }
            loading = pdfjsLib.getDocument({ data });
            pdf = await loading.promise;
        },

        // Draws the 1-based page into the canvas; the page asked for last wins, and a draw still
        // running on the canvas is cancelled first.
        async showPageThumbnail(pageNumber, scale, canvasId) {
            const request = ++requested;
            const page = await pdf.getPage(pageNumber);
            if (request !== requested) return;
            const canvas = document.getElementById(canvasId);
            if (rendering) {
                rendering.cancel();
                await rendering.promise.catch(() => { });
                if (request !== requested) return;
            }
            const viewport = page.getViewport({ scale });
            canvas.width = viewport.width;
            canvas.height = viewport.height;
            const task = page.render({ canvas, viewport });
            rendering = task;
            try {
                await task.promise;
            } catch (e) {
                if (e?.name !== 'RenderingCancelledException') throw e;
            } finally {
                if (rendering === task) rendering = null;
            }
        }
    };
}
