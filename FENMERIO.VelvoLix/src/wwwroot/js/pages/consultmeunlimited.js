// PDF helpers of the Consult Me page (and Brownie): the cover of a PDF from its first page.
import * as pdfjsLib from '/lib/pdfjs/pdf.min.mjs';

pdfjsLib.GlobalWorkerOptions.workerSrc = '/lib/pdfjs/pdf.worker.min.mjs';

export function pdfHandling() {
    return {
        // Renders page 1 of the PDF at pdfUrl about 400 pixels wide; returns a JPEG data URI.
        generateThumbnail: async function (pdfUrl) {
            const loadingTask = pdfjsLib.getDocument({ url: pdfUrl });
            try {
                const pdf = await loadingTask.promise;
                const page = await pdf.getPage(1);
                const viewport = page.getViewport({ scale: 400 / page.getViewport({ scale: 1 }).width });
                const canvas = document.createElement('canvas');
                canvas.width = Math.floor(viewport.width);
                canvas.height = Math.floor(viewport.height);
                await page.render({ canvas, viewport }).promise;
                return canvas.toDataURL('image/jpeg', 0.8);
            } finally {
                await loadingTask.destroy();
            }
        }
    };
}
