/*
 * Tests Consult Me against StandIn services. PDFs are built in memory with PdfPig, uploaded
 * through GCOpenAIPlatform, read back from blob storage over HTTP, asked about through
 * ConsultMeSession, and shown in the ConsultMeUnlimited page under bUnit. Every upload gets a file
 * name of its own, and each test deletes what it uploaded at its end, so tests and runs do not see
 * each other's documents. The page tests share PageContext, which signs in alice and keeps a
 * BrowserStorage in _storage. They wait with Ask, and with Until for work the page does without
 * rendering again.
 */
using Azure.Storage.Blobs;
using Blazored.LocalStorage;
using Bunit;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.ConsultMe;
using FENMERIO.TorsaTec.Core;
using FENMERIO.VelvoLix.Core.ConsultMe;
using FENMERIO.VelvoLix.Pages;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace FENMERIO.Tests;

// Consult Me against the stand-ins: the user's bookshelf, upload and delete (GCOpenAIPlatform),
// questions and summaries (ConsultMeSession), and the page's selection, notes and sessions
// rendered with bUnit.
[Collection("StandIn")]
public class ConsultMeTests
{
    /// <summary>
    /// Upper bound for every polling wait here, including the loop in Until.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    /// <summary>
    /// One shared client reads blobs through the URLs that the container hands out, as a browser
    /// would.
    /// </summary>
    static readonly HttpClient Http = new();
    /// <summary>
    /// Fixed bytes handed to every upload as its cover; the tests require the thumbnail blob to
    /// return exactly these bytes.
    /// </summary>
    static readonly byte[] Cover = [0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, 0xFF, 0xD9];

    /// <summary>
    /// Each page is well over the 100 characters a page needs to get an embedding; the phrases one
    /// tenth of the water and barley straw are what the answer and note assertions look for.
    /// </summary>
    static readonly string[] PondPages =
    [
        "A garden pond needs clean water to keep fish and plants healthy. Change about one tenth of the water every two weeks in summer, using rainwater or tap water that has stood for a day. A small pump keeps the water moving and adds oxygen, which goldfish and koi need most on warm nights.",
        "Algae grow quickly when the pond gets more than six hours of direct sunlight. Floating plants such as water lilies shade the surface and take up the nutrients that algae feed on. Barley straw placed in a net bag in spring slows the growth of green water without harming fish.",
        "In autumn, stretch a fine net over the pond to catch falling leaves before they sink and rot. In winter, keep a small hole open in the ice so that gases can escape; never break the ice by hitting it, because the shock waves stress the fish."
    ];

    /// <summary>
    /// An unrelated topic, so the tests can check that a pond question keeps only the pond pages.
    /// </summary>
    static readonly string[] SolarPages =
    [
        "Solar panels turn sunlight into electricity through photovoltaic cells made of silicon. A typical home system of four kilowatts produces about four thousand kilowatt hours a year in a sunny climate.",
        "An inverter changes the direct current from the panels into alternating current for the home. Micro inverters on each panel keep the output steady when one panel is shaded by a tree or a chimney.",
        "Panels need little maintenance: rain washes off most dust, and a yearly check of the wiring is enough. A battery stores surplus energy for use in the evening."
    ];

    // A PDF with one page per text, under a name of its own so that runs do not meet in storage. Each
    // line keeps its trailing space, so PdfPig reads the words of two lines apart.
    static (string Name, MemoryStream Pdf) MakePdf(string title, params string[] pages)
    {
        // Each text becomes one A4 page whose lines start at y 780 and step down 16 points, in
        // Helvetica at size 11.
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pages)
        {
            var page = builder.AddPage(PageSize.A4);
            var y = 780d;
            var line = "";
            // The appended null flushes the last line: for "Short page." the words are Short,
            // page. and null, so nothing is drawn until null arrives and draws "Short page. " at y
            // 780.
            foreach (var word in text.Split(' ').Append(null))
            {
                // A line is drawn when adding the next word would take it past 85 characters,
                // counting its trailing spaces; that word then starts the new line.
                if (word == null || line.Length + word.Length > 85)
                {
                    page.AddText(line, 11, new PdfPoint(50, y), font);
                    y -= 16;
                    line = "";
                }
                line += word + " ";
            }
        }
        // The Guid keeps two uploads with the same title from clashing in storage, and the title
        // stays at the front of the name.
        return ($"{title} {Guid.NewGuid():N}.pdf", new MemoryStream(builder.Build()));
    }

    /// <summary>
    /// Progress callback that ignores every report.
    /// </summary>
    static Task NoProgress(string message, double? progress, bool isError, bool isDone) => Task.CompletedTask;

    static async Task<string> Upload(string title, params string[] pages)
    {
        var (name, pdf) = MakePdf(title, pages);
        // The first callback always answers true and the second always yields Cover, so the stored
        // thumbnail is always these bytes.
        await GCOpenAIPlatform.Instance.UploadConsultMeDocument(name, pdf, _ => Task.FromResult(true), _ => Task.FromResult(Cover), NoProgress);
        return name;
    }

    // A platform client as a page that has just opened has it: nothing cached yet.
    static GCOpenAIPlatform NewClient()
    {
        // Only the connection and user settings are copied, so this client lists what is in
        // storage and not what the shared Instance remembers.
        var instance = GCOpenAIPlatform.Instance;
        return new GCOpenAIPlatform
        {
            PlatformUrl = instance.PlatformUrl,
            Company = instance.Company,
            UserToken = instance.UserToken,
            ReqiestInitialization = instance.ReqiestInitialization
        };
    }

    // The document as the page has it once the user asks: shelf URLs, then the stored analysis.
    static async Task<ConsultMeDocument> Selected(string name)
    {
        // Url, JsonUrl and DocFileName are set after deserializing; citation links in the answers
        // are built from Url, as the question tests check.
        var container = await GCOpenAIPlatform.Instance.GetConsultMeContainer();
        var doc = JsonConvert.DeserializeObject<ConsultMeDocument>(await Http.GetStringAsync(container.GetJsonUrl(name)));
        doc.DocFileName = name;
        doc.Url = container.GetFileUrl(name);
        doc.JsonUrl = container.GetJsonUrl(name);
        return doc;
    }

    [Fact]
    public async Task ShelfListsOnlyTheUsersOwnDocumentsWithTheirFilesAndCovers()
    {
        await StandIn.UseClientsAs("alice");
        var name = await Upload("Pond", PondPages);

        var container = await NewClient().GetConsultMeContainer();

        // Docs holds JSON blob names, the file name with .json in place of .pdf; Assert.Single
        // fails if the upload is missing or listed twice, and returns the match.
        var doc = Assert.Single(container.Docs, d => d == Path.GetFileNameWithoutExtension(name) + ".json");
        Assert.Equal(3, JsonConvert.DeserializeObject<ConsultMeDocument>(await Http.GetStringAsync(container.GetJsonUrl(doc))).TotalPages);
        // The stored file's first four bytes must read %PDF.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(await Http.GetByteArrayAsync(container.GetFileUrl(doc)), 0, 4));
        Assert.Equal(Cover, await Http.GetByteArrayAsync(container.GetThumbUrl(doc)));
        // As bob, with a fresh client, the listing must leave out alice's document, so the listing
        // is per user and not a cached list.
        await StandIn.UseClientsAs("bob");
        Assert.DoesNotContain(doc, (await NewClient().GetConsultMeContainer()).Docs);

        await StandIn.UseClientsAs("alice");
        await GCOpenAIPlatform.Instance.DeleteConsultMeDocument(name, NoProgress);
    }
    [Fact]
    public async Task UploadEmbedsEachPageWithTextAndStoresTheAnalysisThePdfAndTheCover()
    {
        await StandIn.UseClientsAs("alice");
        // The middle page, Notes, is the short one, so embeddings are kept only for the pages with
        // indexes 0 and 2.
        var name = await Upload("Pond", PondPages[0], "Notes", PondPages[2]);

        var container = await GCOpenAIPlatform.Instance.GetConsultMeContainer();
        var stored = JsonConvert.DeserializeObject<ConsultMeDocument>(await Http.GetStringAsync(container.GetJsonUrl(name)));
        // The stored page count includes the page that got no embedding.
        Assert.Equal(("2", 3), (stored.Version, stored.TotalPages));
        // The second page has under 100 characters and gets no embedding.
        Assert.Equal([0, 2], stored.Embeddings.Select(e => e.ContentSourcePage).Order());
        // Every chunk names the uploaded file as its ContentKey and decompresses to 384 values.
        Assert.All(stored.Embeddings, e => Assert.Equal((name, 384), (e.ContentKey, EmbeddingsChunk.Decompress(e.Base64EncodedEmbeddings).Length)));
        Assert.Contains("one tenth of the water", stored.Embeddings.Single(e => e.ContentSourcePage == 0).OriginalContent);
        Assert.Equal(Cover, await Http.GetByteArrayAsync(container.GetThumbUrl(name)));
        Assert.Contains(Path.GetFileNameWithoutExtension(name) + ".json", container.Docs);

        await GCOpenAIPlatform.Instance.DeleteConsultMeDocument(name, NoProgress);
    }

    [Fact]
    public async Task UploadRefusesOtherFilesNamesAlreadyOnTheShelfAndPdfsWithoutText()
    {
        await StandIn.UseClientsAs("alice");
        var platform = GCOpenAIPlatform.Instance;
        // Built but never uploaded; its only page is too short to embed, which the upload refuses
        // as having no text.
        var (notes, text) = MakePdf("Notes", "Short page.");
        var name = await Upload("Pond", PondPages);

        // A .txt name is refused with InvalidOperationException, even when the stream is empty.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            platform.UploadConsultMeDocument("pond.txt", new MemoryStream(), _ => Task.FromResult(true), _ => Task.FromResult(Cover), NoProgress));
        // Reusing a name that is already on the shelf fails with already exists, even with a new
        // PDF.
        var existing = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            platform.UploadConsultMeDocument(name, MakePdf("Pond", PondPages).Pdf, _ => Task.FromResult(true), _ => Task.FromResult(Cover), NoProgress));
        Assert.Contains("already exists", existing.Message);
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            platform.UploadConsultMeDocument(notes, text, _ => Task.FromResult(true), _ => Task.FromResult(Cover), NoProgress));
        Assert.Contains("has no text", empty.Message);
        var blobs = (await platform.GetConsultMeContainer()).GetBlobContainerClient();
        // A refused upload leaves no analysis blob behind.
        Assert.False((await blobs.GetBlobClient(Path.GetFileNameWithoutExtension(notes) + ".json").ExistsAsync()).Value);

        await platform.DeleteConsultMeDocument(name, NoProgress);
    }

    [Fact]
    public async Task DeletedDocumentIsGoneFromStorageAndFromTheShelf()
    {
        await StandIn.UseClientsAs("alice");
        var name = await Upload("Pond", PondPages);
        var container = await GCOpenAIPlatform.Instance.GetConsultMeContainer();
        var blobs = container.GetBlobContainerClient();
        // The analysis, the file and the thumbnail each have their own blob name, and each must be
        // gone after the delete.
        var names = new[] { container.GetJsonBlobName(name), container.GetFileBlobName(name), container.GetThumbBlobName(name) };

        await GCOpenAIPlatform.Instance.DeleteConsultMeDocument(name, NoProgress);

        foreach (var blob in names)
        {
            Assert.False((await blobs.GetBlobClient(blob).ExistsAsync()).Value, blob);
        }
        // The listing must drop the document both on the shared Instance and on a fresh client, so
        // neither a remembered list nor the stored list keeps it.
        Assert.DoesNotContain(container.GetJsonBlobName(name), (await GCOpenAIPlatform.Instance.GetConsultMeContainer()).Docs);
        Assert.DoesNotContain(container.GetJsonBlobName(name), (await NewClient().GetConsultMeContainer()).Docs);
    }

    [Fact]
    public async Task QuestionIsAnsweredFromTheUsefulPagesWithLinksToThemAndNotes()
    {
        await StandIn.UseClientsAs("alice");
        var pond = await Upload("Pond", PondPages);
        var solar = await Upload("Solar", SolarPages);
        var docs = new List<ConsultMeDocument> { await Selected(pond), await Selected(solar) };
        var session = new ConsultMeSession(GCOpenAIPlatform.Instance, "gpt-35-turbo");

        // The two documents have six pages in all; each page becomes a reference on the
        // knowledge-placeholder prompt.
        await session.PerformSearch("How often should I change the water of a garden pond?", docs);

        // Six pages are more than five, so each was rated and only the pond pages were kept.
        var placeholder = session.ChatPrompts.Single(p => p.CustomType == "knowledge-placeholder");
        Assert.Equal(6, placeholder.References.Count);
        Assert.All(placeholder.References, k => Assert.True(k.IsProcessed));
        Assert.NotEmpty(session.KnowledgeSources);
        // Only pond pages stay as notes, identified by FileName in SourceDocument.
        Assert.All(session.KnowledgeSources, k => Assert.Equal(pond, (string)k.SourceDocument["FileName"]));
        var answer = session.ChatPrompts.Last();
        Assert.Equal("assistant", answer.Role);
        Assert.Contains("one tenth of the water", answer.Content);
        // A citation shows the file name and the page counted from one, and links to the file URL
        // with spaces as %20 plus #page=1; so the page with index 0 is cited as p.1.
        Assert.Contains($"[ [{pond} p.1]({docs[0].Url.Replace(" ", "%20")}#page=1) ]", answer.Content);
        Assert.True(session.IsAlreadyAnswered);

        await GCOpenAIPlatform.Instance.DeleteConsultMeDocument(pond, NoProgress);
        await GCOpenAIPlatform.Instance.DeleteConsultMeDocument(solar, NoProgress);
    }

    [Fact]
    public async Task CitationOfTheEleventhNoteLinksToItsOwnPage()
    {
        await StandIn.UseClientsAs("alice");
        // Each of these two documents has five pages: three on its own topic and two from the
        // other.
        var pond = await Upload("Pond", [.. PondPages, .. SolarPages[..2]]);
        var solar = await Upload("Solar", [.. SolarPages, .. PondPages[..2]]);
        var bread = await Upload("Bread", "Sourdough bread rises with a starter of flour and water kept in a jar. Feed the sourdough starter with fresh flour and water once a day, and keep it at room temperature.");
        var session = new ConsultMeSession(GCOpenAIPlatform.Instance, "gpt-35-turbo");

        // Five pages or fewer are all kept, so the notes of the bread page come after ten others.
        await session.PerformSearch("How often should I change the water of a garden pond?", [await Selected(pond)]);
        // Every page is kept, so the first two searches add five notes each, ten in all.
        await session.PerformSearch("How much energy do solar panels produce?", [await Selected(solar)]);
        var docs = new List<ConsultMeDocument> { await Selected(bread) };
        await session.PerformSearch("How often should a sourdough starter be fed?", docs);

        // The bread note sits at index 10, and its citation must still use the bread file and its
        // own page 1.
        Assert.Equal(10, session.KnowledgeSources.FindIndex(k => (string)k.SourceDocument["FileName"] == bread));
        Assert.Contains($"[ [{bread} p.1]({docs[0].Url.Replace(" ", "%20")}#page=1) ]", session.ChatPrompts.Last().Content);

        foreach (var name in new[] { pond, solar, bread })
        {
            await GCOpenAIPlatform.Instance.DeleteConsultMeDocument(name, NoProgress);
        }
    }

    [Fact]
    public async Task SummaryRequestSummarizesEachSelectedDocumentOnceAndKeepsItAsANote()
    {
        await StandIn.UseClientsAs("alice");
        var pond = await Upload("Pond", PondPages);
        var docs = new List<ConsultMeDocument> { await Selected(pond) };
        var session = new ConsultMeSession(GCOpenAIPlatform.Instance, "gpt-35-turbo");

        await session.PerformSearch("Summarize these documents", docs);
        // Asking twice for the same summary must not summarize again: after both calls there is
        // one assistant answer and one note.
        await session.PerformSearch("Summarize these documents", docs);

        var summary = Assert.Single(session.ChatPrompts, p => p.Role == "assistant");
        Assert.Contains("pond", summary.Content);
        var note = Assert.Single(session.KnowledgeSources);
        // The summary note's SourceId is summary- followed by the file name, and its summary text
        // is the answer itself.
        Assert.Equal(("summary-" + pond, summary.Content, pond), (note.SourceId, note.KnowledgeSummary, (string)note.SourceDocument["FileName"]));
        Assert.Contains("barley straw", note.Knowledge, StringComparison.OrdinalIgnoreCase);
        // The note of a whole-document summary points at the first page.
        Assert.Matches(@"#page=1"".*\(p\.1\)", session.GenerateLink(note).Value);

        await GCOpenAIPlatform.Instance.DeleteConsultMeDocument(pond, NoProgress);
    }
    // The browser's local storage of the page under test.
    BrowserStorage _storage = null!;

    // The page as alice opens it: signed in, storage and dialogs answered by bUnit's JS runtime.
    async Task<BunitContext> PageContext()
    {
        // alice is switched in before the context is built, so the page and the platform calls act
        // for the same user.
        await StandIn.UseClientsAs("alice");
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Sets up the page's module so that importing it succeeds.
        ctx.JSInterop.SetupModule("/js/pages/consultmeunlimited.js");
        // Every confirm answers true, so the delete actions go ahead without a dialog.
        ctx.JSInterop.Setup<bool>("confirm", _ => true).SetResult(true);
        // A new test class instance is made for each xUnit test, so _storage belongs to the test
        // that called this.
        _storage = new BrowserStorage(ctx.JSInterop);
        ctx.AddAuthorization().SetAuthorized("alice@example.com");
        ctx.Services.AddSingleton<IAccessTokenProvider>(new StandInTokens(await StandIn.SignIn("alice")));
        ctx.Services.AddBlazoredLocalStorage();
        return ctx;
    }

    /// <summary>
    /// A book is found by /thumbnail/ plus the name without its extension plus .jpeg in its style;
    /// a book with no style never matches, and Single fails unless exactly one book does.
    /// </summary>
    static AngleSharp.Dom.IElement Book(IRenderedComponent<ConsultMeUnlimited> page, string name) =>
        page.FindAll("#books .book").Single(b => b.GetAttribute("style")?.Contains("/thumbnail/" + Path.GetFileNameWithoutExtension(name) + ".jpeg") == true);

    /// <summary>
    /// The trimmed text of each chip for a selected document, in the order shown.
    /// </summary>
    static string[] Chips(IRenderedComponent<ConsultMeUnlimited> page) =>
        page.FindAll(".referenceBox .cubelist > span").Select(s => s.TextContent.Trim()).ToArray();

    // Selects the document on the shelf and asks about it, as the user does.
    static async Task Ask(IRenderedComponent<ConsultMeUnlimited> page, string name, string question)
    {
        // The shelf loads after the first render, so the book may not be there yet.
        page.WaitForAssertion(() => Book(page, name), Wait);
        Book(page, name).Click();
        page.Instance.CurrentUserPrompt = question;
        // The Func<Task> overload awaits SubmitPrompt, so Ask returns once the page's submit work
        // has finished.
        await page.InvokeAsync(() => page.Instance.SubmitPrompt());
    }

    // For what the page does without drawing again, such as its calls into JS and storage.
    static async Task Until(Func<bool> condition)
    {
        // Polls every 100 ms and fails once Wait has passed; WaitForAssertion checks again only
        // when the component renders, which this work may never cause.
        for (var start = DateTime.UtcNow; !condition(); await Task.Delay(100))
        {
            Assert.True(DateTime.UtcNow - start < Wait, "timed out");
        }
    }

    [Fact]
    public async Task BookAndItsChipSelectAndDeselectTheDocument()
    {
        using var ctx = await PageContext();
        var name = await Upload("Pond", PondPages);
        var page = ctx.Render<ConsultMeUnlimited>();
        page.WaitForAssertion(() => Book(page, name), Wait);

        // Clicking a book toggles its selection and its chip; the chip's own button deselects the
        // book as well.
        Book(page, name).Click();
        Assert.Contains("selected", Book(page, name).ClassList);
        Assert.Equal([name], Chips(page));
        Book(page, name).Click();
        Assert.DoesNotContain("selected", Book(page, name).ClassList);
        Assert.Empty(Chips(page));
        Book(page, name).Click();
        page.Find(".referenceBox .cubelist > span button").Click();
        Assert.DoesNotContain("selected", Book(page, name).ClassList);
        Assert.Empty(Chips(page));

        await GCOpenAIPlatform.Instance.DeleteConsultMeDocument(name, NoProgress);
    }

    [Fact]
    public async Task DocumentOfTheOldVersionIsRefusedWithItsNameInTheAlert()
    {
        using var ctx = await PageContext();
        var page = ctx.Render<ConsultMeUnlimited>();
        // A container link without a SAS token has no query string.
        page.Instance.SelectedDocuments.Add(new ConsultMeDocument { Url = "http://127.0.0.1:10000/devstoreaccount1/alice/files/old.pdf", Version = "1", Embeddings = [new EmbeddingsChunk()] });
        page.Instance.CurrentUserPrompt = "How often should I change the water of a garden pond?";

        await page.InvokeAsync(() => page.Instance.SubmitPrompt());

        Assert.Contains(ctx.JSInterop.Invocations["alert"], i => ((string)i.Arguments[0]!).StartsWith("เอกสาร old.pdf "));
        Assert.DoesNotContain(page.Instance.ChatSession.ChatPrompts, p => p.Role == "user");
    }

    [Fact]
    public async Task NotePreviewShowsThePageAndDiscardingItSavesTheSessionWithoutIt()
    {
        using var ctx = await PageContext();
        var name = await Upload("Pond", PondPages);
        var page = ctx.Render<ConsultMeUnlimited>();
        await Ask(page, name, "How often should I change the water of a garden pond?");
        var note = page.Instance.ChatSession.KnowledgeSources.First();
        // Page in SourceDocument counts from zero, while the link and the heading count from one.
        var pageNumber = (int)note.SourceDocument["Page"]! + 1;
        var key = "consultme/" + page.Instance.ChatSession.SessionId;

        page.Find("#notes .postit h4").Click();

        // The preview opens through eval with the file URL, which carries its SAS query, and a
        // #page anchor counted from one.
        await Until(() => ctx.JSInterop.Invocations["eval"].Any(i => ((string)i.Arguments[0]!).Contains($".pdf?sv=") && ((string)i.Arguments[0]!).Contains($"#page={pageNumber}")));
        Assert.StartsWith($"{name} (p.{pageNumber})", page.Find("#knowledgeModal .doclink").TextContent);
        Assert.Contains(note.Knowledge.Trim(), page.Find("#knowledgeModal .tab-content").TextContent);
        // Before the note is discarded, the session stored under consultme/{id} contains the
        // note's id.
        Assert.Contains(note.SourceId, _storage[key]);

        // The danger button in the preview's header discards the note.
        page.Find("#knowledgeModal .modal-header .btn-danger").Click();

        // The answer's own references keep the page's id: only the session's notes lose it.
        await Until(() => !System.Text.Json.Nodes.JsonNode.Parse(_storage[key])!["KnowledgeSources"]!.AsArray().Any(k => (string)k!["SourceId"]! == note.SourceId));
        Assert.DoesNotContain(note, page.Instance.ChatSession.KnowledgeSources);
        // One postit is shown for each note that remains.
        Assert.Equal(page.Instance.ChatSession.KnowledgeSources.Count, page.FindAll("#notes .postit").Count);

        await GCOpenAIPlatform.Instance.DeleteConsultMeDocument(name, NoProgress);
    }

    [Fact]
    public async Task AnsweredQuestionIsListedAndCanBeReopenedAfterANewQuestionThenDeleted()
    {
        using var ctx = await PageContext();
        var name = await Upload("Pond", PondPages);
        var page = ctx.Render<ConsultMeUnlimited>();
        const string question = "How often should I change the water of a garden pond?";
        await Ask(page, name, question);
        var id = page.Instance.ChatSession.SessionId;
        Assert.Equal(question, page.Find($".session-list a[href='/consultme/{id}']").TextContent.Trim());

        // A new session leaves the old one stored: it is still listed with a delete button, and
        // rendering with its SessionId brings back its question and notes.
        await page.InvokeAsync(() => page.Instance.NewSession());
        page.WaitForAssertion(() => Assert.NotEqual(id, page.Instance.ChatSession.SessionId), Wait);
        Assert.Empty(page.FindAll("#chatmessage div[role=user]"));
        page.WaitForAssertion(() => Assert.Single(page.FindAll(".session-list a[deletebutton]")), Wait);
        page.Render(p => p.Add(c => c.SessionId, id));
        page.WaitForAssertion(() => Assert.Equal(question, page.Find("#chatmessage div[role=user] .message").TextContent.Trim()), Wait);
        Assert.NotEmpty(page.FindAll("#notes .postit"));

        // The delete link sits right after the session's link; deleting empties the list, removes
        // the storage key and moves the page to another session.
        page.Find($".session-list a[href='/consultme/{id}'] + a[deletebutton]").Click();

        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".session-list a")), Wait);
        Assert.False(_storage.Has("consultme/" + id));
        Assert.NotEqual(id, page.Instance.ChatSession.SessionId);

        await GCOpenAIPlatform.Instance.DeleteConsultMeDocument(name, NoProgress);
    }
}
