/*
 * Drives the document-mining library through the platform singleton: upload of a generated PDF,
 * metadata update, deployment with embeddings and a vector search, plus the upload variant that
 * goes through Document Intelligence. Pdf and Jpeg build test input in memory, and Pages, Pdf and
 * Jpeg are reused by the other library test classes. RenderThumbnail is the cover renderer passed
 * to each upload: it downloads the PDF from the address it is given, records the first bytes, and
 * returns a fixed JPEG.
 */
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.Documining;
using FENMERIO.TorsaTec.Documining.Types;
using FENMERIO.TorsaTec.VectorSearch;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace FENMERIO.Tests;

[Collection("StandIn")]
public class LibraryDocuMiningTests
{
    /// <summary>
    /// Scope is passed to every platform call; blob names and the search below are keyed by it.
    /// </summary>
    const string Scope = "librarytest";

    /// <summary>
    /// The first two pages are long enough to be chunked. The third is short, and the upload test
    /// expects it to produce no chunk.
    /// </summary>
    internal static readonly string[] Pages =
    {
        "Cycle to Work Allowance. Employees who travel to the office by bicycle on at least three days a week may claim a monthly " +
        "allowance of 600 baht. The allowance is paid with the salary of the following month after the team lead confirms the " +
        "commuting days in the attendance system. Claims for a month must be submitted before the fifth working day of the next month. " +
        "Part-time staff receive the allowance in proportion to their contracted working days. Riders must wear a helmet and use lights " +
        "after dark; the company reimburses one helmet and one set of lights per employee every two years against a receipt. " +
        "The allowance stops when an employee moves to fully remote work or no longer cycles on three days a week.",
        "Bicycle Parking and Showers. Secure bicycle parking is available in the basement of building two, and each registered rider " +
        "receives a key card for the cage. Showers and lockers on the ground floor are open from six in the morning until ten at night. " +
        "Lockers must be emptied every Friday evening so that the cleaning team can disinfect them over the weekend. " +
        "Lost key cards are replaced by the facilities desk for a fee of 200 baht. A small repair stand with a pump and basic tools " +
        "stands next to the cage, and a bicycle mechanic visits on the first Tuesday of each month to check brakes and tyres for free. " +
        "Bicycles left in the cage for more than thirty days without notice are tagged and removed by security.",
        "Contact the facilities desk on extension 4410 with questions about this policy. Last reviewed in March 2024."
    };

    /// <summary>
    /// Builds an A4 PDF with one page per string, wrapping words into lines of Helvetica 11.
    /// </summary>
    internal static MemoryStream Pdf(params string[] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pages)
        {
            var page = builder.AddPage(PageSize.A4);
            // The first line sits at y = 780, and each line moves 16 points down.
            var y = 780.0;
            var line = "";
            // The appended null works as an end marker, so the last partial line is written.
            foreach (var word in text.Split(' ').Append(null))
            {
                // A line is written once adding the next word would pass 85 characters. For
                // example, a line of 80 characters followed by a 6-letter word gives 86, so the
                // line is written and the word starts the next one.
                if (word == null || line.Length + word.Length > 85)
                {
                    // Trim removes the leading space added before each word.
                    page.AddText(line.Trim(), 11, new PdfPoint(50, y), font);
                    y -= 16;
                    line = "";
                }
                line += " " + word;
            }
        }
        return new MemoryStream(builder.Build());
    }

    /// <summary>
    /// A solid 60x80 JPEG. The vision test expects the answer to name this size.
    /// </summary>
    internal static byte[] Jpeg()
    {
        using var image = new Image<Rgb24>(60, 80, new Rgb24(200, 210, 220));
        using var ms = new MemoryStream();
        image.SaveAsJpeg(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Progress callback that ignores every update.
    /// </summary>
    static readonly GCOpenAIPlatform.ProgressUpdateCallback NoProgress = (message, progress, isError, isDone) => Task.CompletedTask;

    // The caller renders the cover from the address it is given, as a PDF viewer would.
    static Func<string, Task<byte[]>> RenderThumbnail(List<string> seen) => async url =>
    {
        using var http = new HttpClient();
        var pdf = await http.GetByteArrayAsync(url);
        // Records the first five bytes as ASCII. The tests expect "%PDF-", which shows that the
        // address led to the PDF itself.
        seen.Add(System.Text.Encoding.ASCII.GetString(pdf, 0, 5));
        return Jpeg();
    };

    [Fact]
    public async Task UploadedDocumentIsUpdatedDeployedAndFoundBySearch()
    {
        await StandIn.UseClientsAs("alice");
        var platform = GCOpenAIPlatform.Instance;
        const string name = "Cycle Commuting.pdf";
        var admin = await platform.GetContentMeAdminContainer();
        var json = admin.GetBlobClient(admin.GetJsonBlobName(Scope, name));
        // Deleting the stored JSON first makes every check below read what this run produced.
        await json.DeleteIfExistsAsync();
        using var pdf = Pdf(Pages);
        var rendered = new List<string>();

        await platform.UploadDocuMiningDocument(Scope, name, pdf, RenderThumbnail(rendered), NoProgress);

        var doc = await json.GetJson<DocuMiningDoc>();
        Assert.Equal(3, doc.TotalPages);
        // The third page has over 100 characters but under 100 tokens, so it makes no chunk.
        Assert.Equal(new[] { 1, 2 }, doc.Chunks.Select(c => c.ContentSourcePage));
        Assert.Contains("600 baht", doc.Chunks[0].Chunk);
        Assert.Equal(new[] { "%PDF-" }, rendered);
        var thumb = (await admin.GetBlobClient(admin.GetThumbBlobName(Scope, name)).DownloadContentAsync()).Value.Content.ToArray();
        // A stored cover must begin with the JPEG start-of-image marker.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, thumb[..2]);

        // Sets the metadata, then saves it with UpdateDocuminingDocument and reads it back.
        doc.FileName = name;
        doc.Title = "Cycle Commuting";
        doc.Description = "Allowance, parking and showers for staff who cycle to work.";
        await platform.UpdateDocuminingDocument(Scope, name, doc, NoProgress);
        Assert.Equal("Cycle Commuting", (await json.GetJson<DocuMiningDoc>()).Title);

        // Deployment must add embeddings to every chunk and copy the file into the deployment
        // container.
        await platform.DeployDocuminingDocument(Scope, name, pdf, doc, NoProgress);

        Assert.All((await json.GetJson<DocuMiningDoc>()).Chunks, c => Assert.False(string.IsNullOrEmpty(c.Base64EncodedEmbeddings)));
        var deployment = await platform.GetDocuminingUploadableDeploymentContainer();
        Assert.True((await deployment.GetBlobClient(admin.GetFileBlobName(Scope, name)).ExistsAsync()).Value);
        var hits = await platform.VectorSearch(new VectorSearchRequest
        {
            Query = "Where can I park my bicycle and take a shower?",
            HitLimit = 5,
            VectorK = 50,
            Scope = Scope
        });
        // The parking and showers question must rank page 2 of this document first.
        Assert.Equal(DocuMiningDeploymentContainer.EncodeDocuminingReference(Scope, name, 2), hits[0].documentReference);
    }

    [Fact]
    public async Task DocumentIntelligenceUploadStoresEmbeddedChunksAndCover()
    {
        await StandIn.UseClientsAs("alice");
        var platform = GCOpenAIPlatform.Instance;
        const string name = "Cycle Parking.pdf";
        var admin = await platform.GetContentMeAdminContainer();
        using var pdf = Pdf(Pages);
        var rendered = new List<string>();

        await platform.UploadDocuMiningDocument_DocumentIntelligence(Scope, name, pdf, RenderThumbnail(rendered), NoProgress);

        var doc = await admin.GetBlobClient(admin.GetJsonBlobName(Scope, name)).GetJson<DocuMiningDoc>();
        // With the Document Intelligence upload, the title comes out as the file name without
        // ".pdf", and a description is generated.
        Assert.Equal("Cycle Parking", doc.Title);
        Assert.False(string.IsNullOrEmpty(doc.Description));
        Assert.Contains(doc.Chunks, c => c.ContentSourcePage == 2 && c.Chunk.Contains("key card"));
        Assert.All(doc.Chunks, c =>
        {
            Assert.False(string.IsNullOrEmpty(c.GeneratedContentForEmbeddings));
            Assert.False(string.IsNullOrEmpty(c.Base64EncodedEmbeddings));
        });
        // The raw analysis is kept under the scope's docintel folder, named after the file without
        // its extension.
        Assert.True((await admin.GetBlobClient($"{Scope}/docintel/Cycle Parking.docintel.json").ExistsAsync()).Value);
        Assert.True((await admin.GetBlobClient(admin.GetFileBlobName(Scope, name)).ExistsAsync()).Value);
        Assert.Equal(new[] { "%PDF-" }, rendered);
        Assert.True((await admin.GetBlobClient(admin.GetThumbBlobName(Scope, name)).ExistsAsync()).Value);
    }
}
