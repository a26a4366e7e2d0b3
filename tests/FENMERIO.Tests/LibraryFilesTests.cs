/*
 * Checks the workspace storage helpers on a workspace created through the gatekeeper: SaveFile and
 * the blob properties it sets, saving embedded documents, two vector file formats with matching,
 * loading a PDF into per-page blocks, and analysing a PDF again when it is uploaded under a name
 * used before. Every test first calls Workspace, which selects the user's clients and then asks
 * for the workspace librarytest-alice.
 */
using System.Text;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.Core;
using FENMERIO.TorsaTec.Daku;
using FENMERIO.TorsaTec.DocumentEmbedding;
using FENMERIO.TorsaTec.Workspace;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FENMERIO.Tests;

[Collection("StandIn")]
public class LibraryFilesTests
{
    /// <summary>
    /// Session id passed with every call. SaveFile also stores it in blob metadata.
    /// </summary>
    const string Session = "library-test-session";

    static async Task<ContainerInfo> Workspace()
    {
        await StandIn.UseClientsAs("alice");
        return await AskMeXGateKeeperClient.Instance.CreateWorkspace("LibraryTest", Session, "librarytest-alice");
    }

    [Fact]
    public async Task SaveFileStoresContentTypeAndOwner()
    {
        var workspace = await Workspace();
        var data = new MemoryStream();
        // Write leaves the stream at its end. The test still expects the full text in the blob.
        data.Write("# Parking\nThe cage is in the basement."u8);

        var url = await workspace.SaveFile(data, "text/markdown", "notes/parking.md", "alice-object-id", Session);

        // The returned URL is the container URL, a slash and the blob name.
        Assert.Equal(workspace.ContainerUrl + "/notes/parking.md", url);
        var blob = workspace.GetContainerClient().GetBlobClient("notes/parking.md");
        var props = (await blob.GetPropertiesAsync()).Value;
        Assert.Equal("text/markdown", props.ContentType);
        // Files are saved to open inline rather than as a download.
        Assert.Equal("inline", props.ContentDisposition);
        Assert.Equal("alice-object-id", props.Metadata["userId"]);
        Assert.Equal(Session, props.Metadata["sessionId"]);
        Assert.Equal("# Parking\nThe cage is in the basement.", (await blob.DownloadContentAsync()).Value.Content.ToString());
    }

    [Fact]
    public async Task SavedEmbeddedDocumentHasVectorsForVisibleChunks()
    {
        var workspace = await Workspace();
        // One visible chunk and one hidden from search, to check that only visible chunks get
        // vectors.
        var doc = new EmbeddedDocument
        {
            OriginalFileName = "Cycle Commuting.pdf",
            Embeddings =
            {
                new EmbeddingsChunk { Chunk = "Employees who cycle to work three days a week receive 600 baht a month.", ContentSourcePage = 1 },
                new EmbeddingsChunk { Chunk = "Contents", ContentSourcePage = 2, IsHiddenFromSearch = true }
            }
        };

        await DocEmbed.SaveEmbededDocument(workspace, doc, "alice-object-id", Session);

        var stored = await workspace.GetContainerClient().GetBlobClient(workspace.GetDocumentJsonBlobName(doc.OriginalFileName)).GetJObject();
        Assert.Equal("Cycle Commuting.pdf", (string)stored["OriginalFileName"]);
        // Embeds the visible chunk again and compares, so the stored vector must be the embedding
        // of that chunk's text.
        var expected = await GenAI.Embeddings(doc.Embeddings[0].Chunk);
        Assert.Equal(expected.Base64EncodedEmbeddings, (string)stored["Embeddings"][0]["Base64EncodedEmbeddings"]);
        // The hidden chunk is saved with a null vector.
        Assert.Equal(JTokenType.Null, stored["Embeddings"][1]["Base64EncodedEmbeddings"].Type);
    }

    [Fact]
    public async Task VectorsStoredInWorkspaceReadBackAndMatchAQuestion()
    {
        var workspace = await Workspace();
        var chunks = new List<EmbeddingsChunk>();
        foreach (var (id, text) in new[]
        {
            ("allowance", "Employees who cycle to work three days a week receive a monthly allowance of 600 baht."),
            ("parking", "Secure bicycle parking is in the basement of building two."),
            ("canteen", "The canteen serves lunch from eleven until two.")
        })
        {
            var chunk = await GenAI.Embeddings(text);
            chunk.Id = id;
            // Each chunk is decompressed before it is written and matched. The question below is
            // handled the same way.
            chunk.Decompress();
            chunks.Add(chunk);
        }

#pragma warning disable CS0612
        await GCVector.Write(workspace, "vectors/policy.gcvector", "MiniLM", new JObject { ["title"] = "Cycle Commuting" }, chunks);
        var read = await GCVector.Read(workspace, "vectors/policy.gcvector");
#pragma warning restore CS0612

        Assert.Equal("Cycle Commuting", (string)read.JsonData["title"]);
        Assert.Equal(chunks.Select(c => c.Chunk), read.EmbeddingsChunks.Select(c => c.Chunk));
        // Vectors and their magnitudes must survive the round trip unchanged.
        Assert.Equal(chunks[1].Embeddings, read.EmbeddingsChunks[1].Embeddings);
        Assert.Equal(chunks[1].EmbeddingsMagnitude, read.EmbeddingsChunks[1].EmbeddingsMagnitude);

        var list = new MemoryStream();
        GCVectorList.WriteToStream(chunks, list);
        // Upload reads from the current position, so the stream is rewound after writing.
        list.Position = 0;
        var listBlob = workspace.GetContainerClient().GetBlobClient("vectors/policy.gcvl");
        await listBlob.UploadAsync(list, overwrite: true);
        var question = await GenAI.Embeddings("Where do I leave my bike?");
        question.Decompress();
        var scores = new List<(string id, double score)>();
        // The filter drops canteen, so only allowance and parking are scored, in list order.
        await foreach (var s in GCVectorList.StreamingMatch(await listBlob.OpenReadAsync(), question, id => id != "canteen"))
            scores.Add(s);

        Assert.Equal(new[] { "allowance", "parking" }, scores.Select(s => s.id));
        // Of the two, the parking chunk must match the bike question best.
        Assert.Equal("parking", scores.MaxBy(s => s.score).id);
    }

    [Fact]
    public async Task DakuDocumentLoadsOneBlockPerPageFromItsUrl()
    {
        var workspace = await Workspace();
        await workspace.SaveFile(LibraryDocuMiningTests.Pdf(LibraryDocuMiningTests.Pages), "application/pdf", "files/Cycle Commuting.pdf", "alice-object-id", Session);
        var progress = new List<double>();
        var daku = new DakuDocument();

        // List<T> is not thread-safe, so the progress callback locks it.
        await daku.LoadDocument(workspace.GetFullUrl("files/Cycle Commuting.pdf"), p => { lock (progress) progress.Add(p); return Task.CompletedTask; });

        Assert.Equal(new[] { 1, 2, 3 }, daku.Blocks.Select(b => b.Page));
        Assert.Contains("600 baht", daku.Blocks[0].BlockText);
        Assert.Contains("key card", daku.Blocks[1].BlockText);
        Assert.Contains("extension 4410", daku.Blocks[2].BlockText);
        // Progress ends at 1 when loading is complete.
        Assert.Equal(1, progress.Last());
    }

    [Fact]
    public async Task NewPdfUploadedAfterDeletingOneOfTheSameNameIsAnalysedAfresh()
    {
        var workspace = await Workspace();
        Task<EmbeddedDocument> Upload(string page) => DocEmbed.UploadAndEmbedPDFFile(new UploadAndEmbedPDFFileParameters
        {
            Workspace = workspace,
            PdfStream = LibraryDocuMiningTests.Pdf(page),
            DocumentFileName = "Policy.pdf",
            ProgressUpdate = (message, progress, isError, isDone) => Task.CompletedTask
        });
        // Removes both the embedded document and its analysis JSON, so the first upload is
        // analysed from scratch.
        await DocEmbed.DeleteEmbededDocument(workspace, "Policy.pdf");
        await workspace.GetContainerClient().GetBlobClient(workspace.GetDocumentAnalysisJsonBlobName("Policy.pdf")).DeleteIfExistsAsync();
        Assert.Contains("600 baht", (await Upload(LibraryDocuMiningTests.Pages[0])).PageContents.Single());

        // This time only the embedded document is deleted and the analysis JSON stays. The new PDF
        // must still be analysed afresh, which the "key card" checks prove, because the first PDF
        // did not contain that text.
        await DocEmbed.DeleteEmbededDocument(workspace, "Policy.pdf");
        var doc = await Upload(LibraryDocuMiningTests.Pages[1]);

        Assert.Contains("key card", doc.PageContents.Single());
        Assert.Contains(doc.Embeddings, e => e.OriginalContent.Contains("key card"));
    }
}
