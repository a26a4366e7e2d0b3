using System.Collections.Concurrent;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace FENMERIO.TorsaTec.Daku;

public class DakuDocument
{
    public string BlobContainer { get; set; }
    public string BlobName { get; set; }
    public List<DakuDocumentBlock> Blocks { get; set; } = new List<DakuDocumentBlock>();

    /// <summary>
    /// Splits the PDF into one text block per page, ordered by page number, and reports progress as
    /// a fraction from 0 to 1.
    /// </summary>
    public async Task LoadDocument(string url, Func<double, Task> statusCallback)
    {
        using var httpClient = new HttpClient();
        using var s = await httpClient.GetStreamAsync(url);
        using var document = PdfDocument.Open(s);
        var pageBlocks = new ConcurrentBag<DakuDocumentBlock>();
        var completed = 0;
        // Pages are numbered from 1 in PdfPig, so the range runs from 1 to NumberOfPages.
        await Parallel.ForEachAsync(Enumerable.Range(1, document.NumberOfPages), new ParallelOptions { MaxDegreeOfParallelism = 2 }, async (pageIndex, canceller) =>
        {
            // The open document is not safe for concurrent reads, so pages are read one at a time;
            // only the block analysis runs in parallel.
            List<UglyToad.PdfPig.Content.Word> words;
            lock (document)
            {
                words = document.GetPage(pageIndex).GetWords().ToList();
            }
            var blocks = RecursiveXYCut.Instance.GetBlocks(words);
            pageBlocks.Add(new DakuDocumentBlock()
            {
                Page = pageIndex,
                BlockText = string.Join("\r\n", blocks.Select(b => b.Text))
            });
            Interlocked.Increment(ref completed);
            // The callback's task is not awaited, so progress reports may arrive out of order.
            statusCallback((double)completed / document.NumberOfPages);
        });
        // The ConcurrentBag has no order, so it is sorted by page to restore document order.
        Blocks = pageBlocks.OrderBy(b => b.Page).ToList();
        statusCallback(1);

    }
}
