/*
 * Drives the Read4Me page in a bUnit context against the services that StandIn configures. Files
 * are uploaded through the page's InputFile, buttons are found by their trimmed label, and each
 * JavaScript module the page imports is set up as a recorded module whose invocations the tests
 * read. Every test starts with Open, which signs in, assigns the module fields and renders; most
 * then call Pick and Start. PDFs are built one page per string. The assertions check the per-page
 * answer, the overview and its page citations, and what the page hands to the modules for
 * rendering, saving, speaking and previewing.
 */
using System.Text;
using AngleSharp.Dom;
using Bunit;
using FENMERIO.VelvoLix.Components;
using FENMERIO.VelvoLix.Pages.Apps;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig;
using Xunit;

namespace FENMERIO.Tests;

// Read4Me rendered with bUnit: the page's JS modules are recorded, its prompts go to the stand-ins.
[Collection("StandIn")]
public class Read4MeTests : IDisposable
{
    /// <summary>
    /// Upper bound for each WaitForState and WaitForAssertion, since the page completes its work
    /// asynchronously.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Two full pages and a one-line third. With these, the per-page answer holds sections for
    /// pages 1 and 2 only, while the overview still cites page 3.
    /// </summary>
    static readonly string[] Pages =
    {
        "Office Relocation Plan. The Bangkok office will move from Silom Tower to the new Riverside Campus on 14 July 2025. " +
        "The move brings all four departments together on one site and ends the lease at Silom Tower. " +
        "Facilities Manager Somchai Wongsa leads the move and reports to the steering committee every Friday. " +
        "The Riverside Campus has three floors with 320 desks, eight meeting rooms, a staff canteen and parking for 90 cars. " +
        "The budget for the move is 4.2 million baht and covers the removal company, new network cabling and furniture.",
        "Timeline. Packing starts on 7 July 2025 and every employee receives numbered crates from the facilities team. " +
        "Each person packs their own desk, while the removal company packs printers and archive cabinets. " +
        "Crates must be sealed and labelled with the new desk number before 5 pm on Friday 11 July. " +
        "The IT team installs the network and the desktop computers on Sunday 13 July, so that every desk works on Monday. " +
        "Laptops travel with their owners and must not be packed in crates.",
        "Contacts: Somchai Wongsa."
    };

    readonly BunitContext ctx = new();
    /// <summary>
    /// Assigned in Open. pdf and speaker are modules returned by calls on the pdfutil and voice
    /// modules.
    /// </summary>
    BunitJSInterop pdf, saver, scroll, links, voice, speaker;

    public void Dispose() => ctx.Dispose();

    [Fact]
    public async Task PickingAPdfShowsItsFirstPageAndLoadsTheReadingStyles()
    {
        var page = await Open();
        var file = Pdf(Pages);

        Pick(page, file, "office-move.pdf");

        Assert.Equal(file, pdf.Invocations["loadPdfData"].Single().Arguments[0]);
        // The arguments are page number, scale and the id of the preview element.
        Assert.Equal(new object[] { 1, 1.0, "pagePreview" }, pdf.Invocations["showPageThumbnail"].Single().Arguments);
        Assert.Equal(new[] { "Summary", "Key points", "Action items" }, page.Instance.AvailablePromptFocus.Select(p => p.Title));
    }

    [Theory]
    [InlineData("thin.pdf", "application/pdf", "ไฟล์นี้ มีจำนวนตัวอักษรน้อยมาก")]
    [InlineData("big.pdf", "application/pdf", "File size limit is 30MB")]
    [InlineData("notes.pdf", "application/pdf", "ระบบไม่สามารถอ่านไฟล์ PDF นี้ได้")]
    [InlineData("notes.txt", "text/plain", null)]
    public async Task FilesThatCannotBeReadWellAreRefusedOrWarnedAbout(string name, string type, string alert)
    {
        var page = await Open();
        // thin.pdf is a real two-page PDF with little text. big.pdf is 31457281 bytes, one more
        // than 30 × 1024 × 1024. The other names get plain text bytes, so notes.pdf claims to be a
        // PDF but is not one.
        var content = name switch
        {
            "thin.pdf" => Pdf("Quarterly Review. Sales grew in the third quarter.", "Next Steps. Hire two engineers before December."),
            "big.pdf" => new byte[31457281],
            _ => Encoding.UTF8.GetBytes("Just a text file, not a PDF.")
        };

        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(content, name, null, type));

        if (alert == null)
        {
            // The text/plain file draws no alert at all.
            Assert.DoesNotContain("alert", ctx.JSInterop.Invocations.Select(i => i.Identifier));
            return;
        }
        page.WaitForAssertion(() => Assert.StartsWith(alert, (string)ctx.JSInterop.Invocations["alert"].Single().Arguments[0]), Wait);
        // Only the thin PDF is still previewed after its warning; the too-large and unreadable
        // files never reach the thumbnail.
        Assert.Equal(name == "thin.pdf", pdf.Invocations["showPageThumbnail"].Count == 1);
    }

    [Fact]
    public async Task ProcessSummarisesEachPageThenTheWholeDocument()
    {
        var page = await Open();
        Pick(page, Pdf(Pages), "office-move.pdf");

        await Start(page);

        // The per-page answer is a set of sections separated by ---, each a page-link heading, a
        // newline, then the summary.
        var sections = page.Instance.FinalAnswer.Split("---", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Assert.Equal(2, sections.Length);
        for (int i = 0; i < 2; i++)
        {
            Assert.StartsWith($"##### [Page {i + 1}:](#page-{i + 1})", sections[i]);
            var summary = sections[i][sections[i].IndexOf('\n')..].Trim();
            // The first sentence of each summary must occur in the page text as PdfPig reads it
            // back, not in the source string.
            Assert.Contains(summary.Split(". ")[0], Text(Pages[i]));
        }
        Assert.Contains("[Page 3]", page.Instance.Overview);
        // Citations such as [Page 2] reach renderMarkdown rewritten as [[p.2]](#page-2) links.
        Assert.Contains(ctx.JSInterop.Invocations["renderMarkdown"], i => ((string)i.Arguments[0]).Contains("[[p.2]](#page-2)"));
        // Progress 1 with IsBusy false marks a finished run.
        Assert.Equal(1, page.Instance.ProgressReport.Progress);
        Assert.False(page.Instance.IsBusy);
    }

    [Fact]
    public async Task CancelStopsTheRunAndResetLetsAnotherFileBePicked()
    {
        var page = await Open();
        // Forty pages keep the run going long enough to click during it.
        Pick(page, Pdf(Enumerable.Repeat(Pages[0], 40).ToArray()), "long.pdf");

        // Not awaited yet, so the test can click while the run is still in progress.
        var run = Start(page);
        page.WaitForState(() => page.Instance.FinalAnswer?.Contains("#page-1") == true, Wait);
        await Button(page, "ยกเลิก").ClickAsync(new MouseEventArgs());
        // Awaiting after the click shows that the run actually ends.
        await run;

        // The last page was never reached, and no overview was made.
        Assert.DoesNotContain("#page-40", page.Instance.FinalAnswer);
        Assert.Null(page.Instance.Overview);

        // After this click FinalAnswer is cleared, and the next Pick must reach loadPdfData with
        // the new bytes as its latest call.
        await Button(page, "กลับ").ClickAsync(new MouseEventArgs());
        Assert.Null(page.Instance.FinalAnswer);
        var next = Pdf(Pages);
        Pick(page, next, "office-move.pdf");
        Assert.Equal(next, pdf.Invocations["loadPdfData"].Last().Arguments[0]);
        Assert.Equal("office-move.pdf", page.Instance.FileName);
    }

    [Fact]
    public async Task SaveDownloadsTheOverviewAndPageSummariesAsMarkdown()
    {
        var page = await Open();
        Pick(page, Pdf(Pages), "office-move.pdf");
        await Start(page);

        await Button(page, "เซฟ").ClickAsync(new MouseEventArgs());

        // Argument 0 is the file name, which is the PDF name with .md added; argument 1 is the
        // content as Base64.
        var save = saver.Invocations["saveFile"].Single().Arguments;
        Assert.Equal("office-move.pdf.md", save[0]);
        // The decoded UTF-8 content is the overview, a CRLF, the "Page Summary:" label, then the
        // per-page answer.
        Assert.Equal(page.Instance.Overview + "\r\nPage Summary:" + page.Instance.FinalAnswer, Encoding.UTF8.GetString(Convert.FromBase64String((string)save[1])));
    }

    [Fact]
    public async Task RetryComputesTheSummaryAgainFromThePageResults()
    {
        var page = await Open();
        Pick(page, Pdf(Pages), "office-move.pdf");
        await Start(page);
        var first = page.Instance.Overview;
        // Clearing the overview makes the assertion show that the retry rebuilds it from the
        // stored page results rather than keeping the old value.
        page.Instance.Overview = null;

        await Button(page, "ลอง Summary ซ้ำ").ClickAsync(new MouseEventArgs());

        Assert.Equal(first, page.Instance.Overview);
        Assert.False(page.Instance.IsBusy);
    }

    [Fact]
    public async Task ReadAloudSpeaksTheOverviewWithoutPageLinksAndPausesAndResumes()
    {
        var page = await Open();
        Pick(page, Pdf(Pages), "office-move.pdf");
        await Start(page);

        await Button(page, "อ่านให้ฟัง").ClickAsync(new MouseEventArgs());
        var tts = voice.Invocations["tts"].Single().Arguments;
        // Argument 0 is a string array with one entry per overview line and the citations removed;
        // argument 1 is the language.
        var lines = Assert.IsType<string[]>(tts[0]);
        Assert.Equal(page.Instance.Overview.Split('\n').Length, lines.Length);
        Assert.DoesNotContain(lines, l => l.Contains("[Page"));
        Assert.Equal("en-US", tts[1]);

        await IconButton(page, "bi-pause-fill").ClickAsync(new MouseEventArgs());
        await IconButton(page, "bi-play-fill").ClickAsync(new MouseEventArgs());

        // Only pause and resume reach the module returned by tts, in click order.
        Assert.Equal(new[] { "pause", "resume" }, speaker.Invocations.Select(i => i.Identifier));
    }

    [Fact]
    public async Task CitationsOnOneLineAndOfPagesAboveNineAreLinkedAndLeftOutOneByOne()
    {
        var page = await Open();
        // Twelve pages, so the citations of pages 11 and 12 point at pages that exist.
        Pick(page, Pdf(Pages.Concat(Enumerable.Repeat(Pages[2], 9)).ToArray()), "office-move.pdf");
        await Start(page);
        // Replaced by hand to control the citations: two on one line, and two with two-digit page
        // numbers.
        page.Instance.Overview = "The office moves on 14 July [Page 1] and crates are sealed by 11 July [Page 11].\nContacts [Page 12] and IT [Page 2].";

        await page.InvokeAsync(() => page.Instance.RetryRender());
        await page.InvokeAsync(() => page.Instance.Speak());

        // Each of the four citations is rewritten on its own, so [Page 11] becomes
        // [[p.11]](#page-11).
        Assert.Equal("The office moves on 14 July [[p.1]](#page-1) and crates are sealed by 11 July [[p.11]](#page-11).\nContacts [[p.12]](#page-12) and IT [[p.2]](#page-2).",
            ctx.JSInterop.Invocations["renderMarkdown"].Last().Arguments[0]);
        // For speech each citation is dropped but its surrounding spaces stay, so "14 July [Page
        // 1] and" becomes "14 July  and" with two spaces. The lines split at the newline.
        Assert.Equal(new[] { "The office moves on 14 July  and crates are sealed by 11 July .", "Contacts  and IT ." }, (string[])voice.Invocations["tts"].Single().Arguments[0]);
    }

    [Fact]
    public async Task ProcessThatFailsTellsTheUser()
    {
        var page = await Open();
        Pick(page, Pdf(Pages), "office-move.pdf");

        // No reading style is picked, so the run fails on its first page.
        await page.InvokeAsync(() => page.Instance.Process());

        Assert.Contains(ctx.JSInterop.Invocations["alert"], i => ((string)i.Arguments[0]).StartsWith("The document could not be processed"));
        Assert.False(page.Instance.IsBusy);
    }

    [Fact]
    public async Task PageLinksInTheResultShowThatPageInThePreview()
    {
        var page = await Open();
        Pick(page, Pdf(Pages), "office-move.pdf");
        await Start(page);

        Assert.Equal(new object[] { "#response", "#response a", "DetectPage", "href" },
            scroll.Invocations["detectScroll"].Single().Arguments.Where((a, i) => i != 2));
        Assert.All(links.Invocations["hijackLink"], i => Assert.Equal("DetectPage", i.Arguments[2]));
        // DetectPage takes a link target, and "#page-2" shows page 2 at scale 1.5 in the preview.
        await page.InvokeAsync(() => page.Instance.DetectPage("#page-2"));

        Assert.Equal(new object[] { 2, 1.5, "pagePreview" }, pdf.Invocations["showPageThumbnail"].Last().Arguments);
    }

    async Task<IRenderedComponent<Read4Me>> Open()
    {
        // Sets the process-wide clients, which the StandIn collection keeps from overlapping with
        // other tests.
        await StandIn.UseClientsAs("alice");
        // Loose mode answers JS calls that have no setup with default values instead of failing
        // the test.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // The pdfHandling call on the pdfutil module returns a further module, and pdf records the
        // calls made on it.
        pdf = ctx.JSInterop.SetupModule("/js/pdfutil.js").SetupModule(i => i.Identifier == "pdfHandling");
        saver = ctx.JSInterop.SetupModule("/js/savefile.js");
        scroll = ctx.JSInterop.SetupModule("/js/detectscroll.js");
        links = ctx.JSInterop.SetupModule("/js/hijacklink.js");
        voice = ctx.JSInterop.SetupModule("/js/voice.js");
        // The tts call likewise returns a module, so pause and resume land on speaker while tts
        // itself is recorded on voice.
        speaker = voice.SetupModule(i => i.Identifier == "tts");
        // The menu and footer are stubbed, so only the page's own markup is rendered.
        ctx.ComponentFactories.AddStub<CommonMenu>();
        ctx.ComponentFactories.AddStub<CommonFooter>();
        ctx.AddAuthorization().SetAuthorized("alice@example.com");
        // The page gets its token from this provider, signed in as the same user as the static
        // clients.
        ctx.Services.AddSingleton<IAccessTokenProvider>(new StandInTokens(await StandIn.SignIn("alice")));
        var page = ctx.Render<Read4Me>();
        // Rendering is asynchronous, so this waits until voice.js has been imported exactly once
        // before handing the page to a test.
        page.WaitForAssertion(() => Assert.Single(ctx.JSInterop.Invocations["import"].Where(i => (string)i.Arguments[0] == "/js/voice.js")), Wait);
        return page;
    }

    void Pick(IRenderedComponent<Read4Me> page, byte[] file, string name)
    {
        // Counting thumbnails before the upload lets the wait tell a new preview from an earlier
        // one, so Pick also works for a second file.
        var shown = pdf.Invocations["showPageThumbnail"].Count;
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(file, name, null, "application/pdf"));
        page.WaitForState(() => pdf.Invocations["showPageThumbnail"].Count > shown && page.Instance.AvailablePromptFocus.Count > 0, Wait);
    }

    // Picks the reading style "Summary" and English, then starts.
    static Task Start(IRenderedComponent<Read4Me> page)
    {
        Button(page, "Summary").Click();
        Button(page, "English").Click();
        // The style and language clicks are synchronous. The start click's task is returned
        // unawaited, so a caller can act during the run.
        return Button(page, "เริ่มทำงาน").ClickAsync(new MouseEventArgs());
    }

    /// <summary>
    /// Single throws when no button, or more than one, has exactly this trimmed text.
    /// </summary>
    static IElement Button(IRenderedComponent<Read4Me> page, string text) =>
        page.FindAll("button").Single(b => b.TextContent.Trim() == text);

    static IElement IconButton(IRenderedComponent<Read4Me> page, string icon) =>
        page.FindAll("button").Single(b => b.QuerySelector("." + icon) != null);

    // The text of a page as PdfPig reads it back from Pdf().
    static string Text(string page)
    {
        using var doc = PdfDocument.Open(Pdf(page));
        return doc.GetPage(1).Text;
    }

    /// <summary>
    /// Each string becomes one page, matching the page numbers the tests cite.
    /// </summary>
    static byte[] Pdf(params string[] pages)
        => LibraryDocuMiningTests.Pdf(pages).ToArray();
}
