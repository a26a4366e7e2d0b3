using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Security;
using Azure.Data.Tables;
using Bunit;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.Brownie;
using FENMERIO.TorsaTec.DocumentEmbedding;
using FENMERIO.VelvoLix.Components;
using FENMERIO.VelvoLix.Pages.Apps;
using FENMERIO.VelvoLix.Pages.Apps.Types.Brownie;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace FENMERIO.Tests;

/// <summary>
/// The Brownie bot builder page (/apps/brownie) rendered with bUnit against the stand-ins: prompts
/// are answered by the test and every confirm is accepted.
/// </summary>
[Collection("StandIn")]
public class BrownieTests
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    const string AppId = "brownie-tests";

    /// <summary>
    /// Produces test followed by ten random lower-case letters, such as testqwertyuiop. Being
    /// letters only, the suffix survives the page's lower-casing and its letter filter unchanged,
    /// which the create-bot test relies on.
    /// </summary>
    static string NewBotName() => "test" + new string(RandomNumberGenerator.GetItems<char>("abcdefghijklmnopqrstuvwxyz", 10));

    // A new bot owned by alice, made through the gatekeeper as the page's Create Bot does.
    static async Task<string> NewBot()
    {
        await StandIn.UseClientsAs("alice");
        var name = NewBotName();
        await AskMeXGateKeeperClient.Instance.PostJsonAsync("/api/askmegatekeeper_botnoy_createbot", new { name }, AppId, "tests");
        return name;
    }

    // The page signed in as the user, after it has loaded (and, with a bot, after that bot has loaded).
    static async Task<(BunitContext ctx, IRenderedComponent<Brownie> page)> Open(string user, string? bot = null)
    {
        await StandIn.UseClientsAs(user);
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.JSInterop.Setup<bool>("confirm", _ => true).SetResult(true);
        ctx.AddAuthorization().SetAuthorized(user + "@example.com");
        ctx.Services.AddSingleton<IAccessTokenProvider>(new StandInTokens(await StandIn.SignIn(user)));
        var page = ctx.Render<Brownie>(p => p.Add(c => c.SelectedBot, bot));
        // First wait: with a bot, until the user's role for it is known; without a bot, until the
        // bot list is shown and the page is idle.
        page.WaitForState(() => page.Instance.BotAdminInfo.UserRole != null || (bot == null && page.FindAll("#botlist").Count == 1 && !page.Instance.IsBusy), Wait);
        // A second wait covers loads that are still running after the role has arrived.
        page.WaitForState(() => !page.Instance.IsBusy, Wait);
        return (ctx, page);
    }

    /// <summary>
    /// Prompts are matched only by the start of their first argument, so the rest of the prompt
    /// text can change without breaking the setup.
    /// </summary>
    static void Answer(BunitContext ctx, string promptStart, string answer) =>
        ctx.JSInterop.Setup<string>("prompt", i => ((string)i.Arguments[0]!).StartsWith(promptStart)).SetResult(answer);

    /// <summary>
    /// Every alert text recorded in this context, in the order the alerts were shown.
    /// </summary>
    static IEnumerable<string> Alerts(BunitContext ctx) => ctx.JSInterop.Invocations["alert"].Select(i => (string)i.Arguments[0]!);

    // Found and clicked in one go, as the page re-renders while its loads finish.
    static Task Click(IRenderedComponent<Brownie> page, string text) =>
        page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains(text)).Click());

    // The FileInputZone with the given text, handing it the bytes as the browser's file picker does.
    static Task Pick(IRenderedComponent<Brownie> page, string text, byte[] data, int index = 0) =>
        page.InvokeAsync(() => page.FindComponents<FileInputZone>().Where(z => z.Instance.Text == text).ElementAt(index).Instance.FileOpen.InvokeAsync(new MemoryStream(data)));

    /// <summary>
    /// Reads the bot's rows directly through the admin SAS URL, limited to the selected bot's
    /// partition, so the check does not depend on what the page displays.
    /// </summary>
    static async Task<List<TableEntity>> Rows(Brownie page)
    {
        var table = new TableClient(new Uri(page.BotAdminInfo.SasUrl));
        var rows = new List<TableEntity>();
        await foreach (var row in table.QueryAsync<TableEntity>(TableClient.CreateQueryFilter($"PartitionKey eq {page.SelectedBot}")))
            rows.Add(row);
        return rows;
    }

    [Fact]
    public async Task CreateBotKeepsTheLowerCasedAsciiLettersAfterAConfirmAndListsTheBot()
    {
        var (ctx, page) = await Open("alice");
        using var _ = ctx;
        var letters = NewBotName();
        // Answers the bot-name prompt with spaces, capitals and a digit. Only the lower-cased
        // ASCII letters are kept, so Tea Room ABC 2 becomes tearoomabc.
        Answer(ctx, "กรุณาตั้งชื่อให้บอท", $"Tea Room {letters.ToUpperInvariant()} 2");

        await Click(page, "Create Bot");

        // The bot appears in the list under its cleaned name.
        page.WaitForAssertion(() => Assert.Contains(page.FindAll("#botlist h3"), h => h.TextContent == "tearoom" + letters), Wait);
        // The page asks for confirmation exactly once, and the confirm text names the cleaned
        // name.
        Assert.Contains("tearoom" + letters, (string)ctx.JSInterop.Invocations["confirm"].Single().Arguments[0]!);
    }

    [Fact]
    public async Task MemberJoinsWithTheOwnersShareTokenAndABrokenTokenIsRefused()
    {
        var bot = await NewBot();
        string token;
        {
            // This block scopes alice's context, so it is disposed before bob's page opens.
            var (ctx, page) = await Open("alice", bot);
            using var _ = ctx;
            // Invite Member opens #shareModal, whose textarea holds the share token.
            await Click(page, "Invite Member");
            // Before the share key arrives the modal holds the token of an empty share.
            page.WaitForAssertion(() => Assert.Equal(bot, BotShareInfo.FromToken(page.Find("#shareModal textarea").TextContent).bot), Wait);
            // Taken only after the token names this bot, so the share key has arrived.
            token = page.Find("#shareModal textarea").TextContent;
        }
        var (bobCtx, bobPage) = await Open("bob");
        using var __ = bobCtx;

        // A malformed token must be refused with an alert. The next setup then answers the same
        // prompt with alice's real token.
        Answer(bobCtx, "กรุณาใส่ Share Token", "not a token!");
        await Click(bobPage, "Join Bot");
        bobPage.WaitForAssertion(() => Assert.Contains("Share Token ไม่ถูกต้อง กรุณาลองใหม่อีกครั้ง", Alerts(bobCtx)), Wait);
        Answer(bobCtx, "กรุณาใส่ Share Token", token);
        await Click(bobPage, "Join Bot");

        // bob becomes a member of the bot, and the page selects it.
        bobPage.WaitForState(() => bobPage.Instance.BotAdminInfo.UserRole == "member" && !bobPage.Instance.IsBusy, Wait);
        Assert.Equal(bot, bobPage.Instance.SelectedBot);
        // Members see neither Invite Member nor Import.
        Assert.DoesNotContain(bobPage.FindAll("button"), b => b.TextContent.Contains("Invite Member") || b.TextContent.Contains("Import"));
        // Members get only two tabs, in this order.
        Assert.Equal(new[] { "คลังความรู้", "ใช้งาน" }, bobPage.FindAll(".nav-tabs .nav-link").Select(t => t.TextContent.Trim()));
    }

    [Fact]
    public async Task BotOpenedByItsUrlShowsItsEntriesAndImagesWithTheWorkspaceTokenAndCloses()
    {
        var bot = await NewBot();
        // The admin info supplies the table SAS URL and the workspace, so rows can be written
        // without going through the page.
        var admin = (await AskMeXGateKeeperClient.Instance.Get($"/api/askmegatekeeper_botnoy_adminsas?bot={bot}", AppId, "tests")).ToObject<BrownieAdminInfo>()!;
        // The image URL without its query, as a row stores it.
        var image = admin.Workspace.GetFullUrl("attachment-1.webp").Split('?')[0];
        // An entry with a question and an image, written directly into the bot's partition with
        // RowKey 1.
        await new TableClient(new Uri(admin.SasUrl)).AddEntityAsync(new TableEntity(bot, "1")
        {
            ["RefId"] = "TEA-1", ["Question"] = "When is tea served?", ["Answer"] = "Tea is served from three to five.", ["Image"] = image
        });
        // A row without a question loads as a hidden entry.
        await new TableClient(new Uri(admin.SasUrl)).AddEntityAsync(new TableEntity(bot, "2") { ["RefId"] = "TEA-0", ["Answer"] = "Milk is free." });

        var (ctx, page) = await Open("alice", bot);
        using var _ = ctx;

        // The entry's answer is shown in an editable textarea.
        page.WaitForAssertion(() => Assert.Contains(page.FindAll("textarea"), t => t.GetAttribute("value") == "Tea is served from three to five."), Wait);
        var src = page.Find(".brownie-imageedit img").GetAttribute("src")!;
        // The page appends the workspace SAS token and then a time parameter to the stored URL.
        Assert.StartsWith(image + page.Instance.BotAdminInfo.Workspace.SASToken + "&time=", src);
        Assert.True(page.Instance.BotQAList.Single(e => e.RefId == "TEA-0").IsDisabled);
        // Close returns to the bot list, which must include this bot.
        await Click(page, "Close");
        page.WaitForAssertion(() => Assert.Contains(page.FindAll("#botlist h3"), h => h.TextContent == bot), Wait);
    }

    [Fact]
    public async Task EntryAddedFromTheFormIsStoredWithItsVectorAndItsInlineEditSavedWithTheRest()
    {
        var (ctx, page) = await Open("alice", await NewBot());
        using var _ = ctx;
        // Fills the new-entry form directly on the component; no question is required for the
        // save.
        page.Instance.NewItem.RefId = "TEA-2";
        page.Instance.NewItem.Question = "Can I book a table?";
        page.Instance.NewItem.Answer = "Tables can be booked by phone one day ahead.";

        // The form's save button stores the entry at once.
        await Click(page, "บันทึก");

        page.WaitForAssertion(() => Assert.Single(page.Instance.BotQAList), Wait);
        // Exactly one row is stored. It records the creator's email and a GeneratedStory that
        // includes the answer.
        var row = Assert.Single(await Rows(page.Instance));
        Assert.Equal("TEA-2", row.GetString("RefId"));
        Assert.Equal("alice@example.com", row.GetString("CreatorUserEmail"));
        Assert.Contains("Tables can be booked by phone", row.GetString("GeneratedStory"));
        // The stored vector decompresses to 384 values.
        Assert.Equal(384, FENMERIO.TorsaTec.Core.EmbeddingsChunk.Decompress(row.GetString("VectorBase64")).Length);

        // Edited inline, the entry waits for "save all".
        await page.InvokeAsync(() => page.FindAll("table.botnoyGrid textarea").Single(t => t.GetAttribute("value")?.StartsWith("Tables") == true).Change("Tables can be booked online."));
        // The save-all button writes every entry still waiting to be saved.
        await Click(page, "เซฟข้อมูล");

        // The save-all button disappears once nothing is left unsaved.
        page.WaitForAssertion(() => Assert.DoesNotContain(page.FindAll("button"), b => b.TextContent.Contains("เซฟข้อมูล")), Wait);
        // The row now holds the edited answer, and there is still only one row.
        Assert.Equal("Tables can be booked online.", Assert.Single(await Rows(page.Instance)).GetString("Answer"));
    }

    [Fact]
    public async Task EntryWithATakenRefIdNoAnswerOrABadLinkIsRefusedWithItsReason()
    {
        var (ctx, page) = await Open("alice", await NewBot());
        using var _ = ctx;
        // A first valid entry whose Ref# the next attempt reuses.
        page.Instance.NewItem.RefId = "TEA-3";
        page.Instance.NewItem.Answer = "Scones come with jam.";
        await Click(page, "บันทึก");
        page.WaitForAssertion(() => Assert.Single(page.Instance.BotQAList), Wait);

        // Three attempts, each refused for one reason: TEA-3 is already taken, TEA-4 has an empty
        // answer, and TEA-5's link is not a URL.
        foreach (var (refId, answer, url) in new[] { ("TEA-3", "Scones are baked daily.", null), ("TEA-4", "", null), ("TEA-5", "Cream is extra.", "not a link") })
        {
            page.Instance.NewItem.RefId = refId;
            page.Instance.NewItem.Answer = answer;
            page.Instance.NewItem.Url = url;
            await Click(page, "บันทึก");
        }

        // One alert per attempt, in the order the attempts were made.
        page.WaitForAssertion(() => Assert.Equal(new[] { "Ref# TEA-3 ถูกใช้งานไปแล้ว", "ข้อมูลความรู้ ไม่สามารถเป็นช่องว่างได้", "รุปแบบของลิงค์แนบ ไม่ถูกต้อง" }, Alerts(ctx)), Wait);
        // None of the refused entries reaches the table.
        Assert.Single(await Rows(page.Instance));
    }

    // An .xlsx sheet of inline strings, one row per array.
    static byte[] Sheet(params string?[][] rows)
    {
        // The archive is written into this stream.
        using var ms = new MemoryStream();
        // The archive must be disposed before ToArray so that its central directory is written;
        // hence the inner using block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        {
            // Each part is written as one zip entry with an XML declaration in front.
            void Add(string name, string xml)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xml);
            }
            const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            // The minimum parts for a readable workbook: content types, the package relationship,
            // a workbook with one sheet named FAQ, and that sheet's relationship.
            Add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
            Add("_rels/.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            Add("xl/workbook.xml", $"<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"{rel}\"><sheets><sheet name=\"FAQ\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            Add("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
            // Cells are inline strings, so no shared-string part is needed. Text is escaped with
            // SecurityElement.Escape, and a null cell is left out. Column letters come from 'A'
            // plus the index, so row index 1, cell 3 becomes D2, and a row may hold at most 26
            // cells.
            var data = string.Concat(rows.Select((row, r) => $"<row r=\"{r + 1}\">" + string.Concat(row.Select((cell, c) => cell == null ? "" :
                $"<c r=\"{(char)('A' + c)}{r + 1}\" t=\"inlineStr\"><is><t>{SecurityElement.Escape(cell)}</t></is></c>")) + "</row>"));
            Add("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>{data}</sheetData></worksheet>");
        }
        // Read only after the archive's disposal has completed the zip.
        return ms.ToArray();
    }

    [Fact]
    public async Task ImportedSheetAddsEachRowWithItsGroupAndLinkAndUpdatesTheAnswerOfAKnownQuestion()
    {
        var (ctx, page) = await Open("alice", await NewBot());
        using var _ = ctx;

        // Columns are question, answer, group and link. The assertions show that the leading dash
        // of the second question and the leading quote of its answer are dropped.
        await Pick(page, "Import", Sheet(
            new[] { "When do you open?", "We open at eight every day but Monday.", "Hours", null },
            new[] { "- Do you deliver?", "'Whole cakes are delivered within 10 km.", "Delivery", "https://example.com/delivery" }));

        // Passes when no alert was shown and both imported entries are saved, not dirty.
        page.WaitForAssertion(() => { Assert.Empty(Alerts(ctx)); Assert.Equal(2, page.Instance.BotQAList.Count(e => !e.IsDirty)); }, Wait);
        // Ordered by group, so Delivery comes first.
        var rows = (await Rows(page.Instance)).OrderBy(r => r.GetString("QuestionGroup")).ToList();
        Assert.Equal(new[] { "Delivery", "Hours" }, rows.Select(r => r.GetString("QuestionGroup")));
        Assert.Equal("Do you deliver?", rows[0].GetString("Question"));
        Assert.Equal("Whole cakes are delivered within 10 km.", rows[0].GetString("Answer"));
        Assert.Equal("https://example.com/delivery", rows[0].GetString("Url"));
        // Every imported row also gets a vector.
        Assert.All(rows, r => Assert.False(string.IsNullOrEmpty(r.GetString("VectorBase64"))));

        // A row with the question of an entry updates that entry's answer and keeps its Ref# and image.
        var image = page.Instance.BotAdminInfo.Workspace.GetFullUrl("attachment-1.webp").Split('?')[0];
        // Gives the imported entry a Ref# and an image, so the second import can be checked to
        // keep both.
        var opening = page.Instance.BotQAList.Single(e => e.QuestionGroup == "Hours");
        (opening.RefId, opening.Image) = ("HRS-1", image);
        // The same question again, with a new answer.
        await Pick(page, "Import", Sheet(new[] { "When do you open?", "We open at nine every day.", "Hours", null }));

        // The updated entry is saved, not left dirty.
        page.WaitForAssertion(() => Assert.Contains(page.Instance.BotQAList, e => e.Answer == "We open at nine every day." && !e.IsDirty), Wait);
        var hours = (await Rows(page.Instance)).Single(r => r.GetString("QuestionGroup") == "Hours");
        // Still two entries: the known question was updated, not added again.
        Assert.Equal(("We open at nine every day.", 2), (hours.GetString("Answer"), page.Instance.BotQAList.Count));
        Assert.Contains("We open at nine", hours.GetString("GeneratedStory"));
        // The Ref# and image set before the import survive it.
        Assert.Equal(("HRS-1", image), (hours.GetString("RefId"), hours.GetString("Image")));
    }

    [Fact]
    public async Task ImportStopsAtARowOverTheLengthLimitsAndNamesIt()
    {
        var (ctx, page) = await Open("alice", await NewBot());
        using var _ = ctx;

        // Row 2's answer is 10001 characters, over the page's length limit.
        await Pick(page, "Import", Sheet(
            new[] { "Is there parking?", "Two spaces are behind the shop." },
            new[] { "Tell me everything", new string('x', 10001) },
            new[] { "Is this row read?", "No, the import stopped before it." }));

        // A single alert names Row 2.
        page.WaitForAssertion(() => Assert.StartsWith("ไม่สามารถอ่านข้อมูลจาก Row: 2 ได้ เพราะ", Assert.Single(Alerts(ctx))), Wait);
        // Row 1 is stored, and row 3 is never read.
        Assert.Equal("Is there parking?", Assert.Single(await Rows(page.Instance)).GetString("Question"));
    }

    [Fact]
    public async Task UploadedPdfIsListedAsAKnowledgeFileAndItsCitedPageOpensUntilDeleted()
    {
        var bot = await NewBot();
        var admin = (await AskMeXGateKeeperClient.Instance.Get($"/api/askmegatekeeper_botnoy_adminsas?bot={bot}", AppId, "tests")).ToObject<BrownieAdminInfo>()!;
        // Builds a two-page A4 PDF in memory with Helvetica; the scones text is on page 2.
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var lines in new[] { new[] { "Tea Room Handbook", "The house rules of the tea room." }, new[] { "Scones", "Scones are baked at 200 degrees for 12 minutes.", "They are served warm with clotted cream and jam every afternoon." } })
        {
            var pdfPage = builder.AddPage(PageSize.A4);
            for (int i = 0; i < lines.Length; i++)
                pdfPage.AddText(lines[i], 12, new PdfPoint(50, 750 - 20 * i), font);
        }
        // The chat of the new bot; its instance reads the document after the upload.
        var (ctx, chat) = await BotChatTests.OpenChat(bot);
        using var _ = ctx;
        var instance = chat.Instance.Bot;

        // Uploads and embeds the PDF into the bot's workspace; the progress callback does nothing.
        var doc = await DocEmbed.UploadAndEmbedPDFFile(admin.Workspace, new MemoryStream(builder.Build()), "handbook.pdf", "brownie", "tests", async (m, p, e, d) => { });
        // Re-reads the bot's documents so that the upload is listed.
        await instance.ReadBotDocument(admin.Workspace, true);

        // The uploaded file is the bot's only document.
        var listed = Assert.Single(instance.BotDocuments);
        Assert.Equal("handbook", listed.DocFileName);
        // The scones text must reach an embedding, either as its chunk or as its original content.
        Assert.Contains(listed.Embeddings, e => e.Chunk?.Contains("Scones") == true || e.OriginalContent?.Contains("Scones") == true);

        // The answer's citation opens the page it was taken from, as hijacklink hands on its link.
        await instance.SubmitPrompt("How long are scones baked?");
        // The answer is taken from the page-2 text.
        var answer = instance.ChatSession.ChatPrompts.Last(m => m.Role == "assistant");
        Assert.Contains("12 minutes", answer.Content);
        // The first citation in the answer gives the page to open.
        var cited = BotChatTests.CitationLink.Match(answer.Content).Groups[2].Value;
        await chat.InvokeAsync(() => chat.Instance.ReferenceClick(cited));
        Assert.Contains("Page 2 of handbook", chat.Find("#qaModal").TextContent);
        // The modal's button links to the PDF with its query and a #page=2 fragment.
        Assert.Matches(@"/handbook\.pdf\?.*#page=2$", chat.Find("#qaModal a.btn").GetAttribute("href"));

        // Deleting the document removes it from the list on the next read.
        await DocEmbed.DeleteEmbededDocument(admin.Workspace, doc.DocFileName);
        await instance.ReadBotDocument(admin.Workspace, true);
        Assert.Empty(instance.BotDocuments);
    }

    [Fact]
    public async Task SavedSettingsAreWhatTheBotLoadsNext()
    {
        var bot = await NewBot();
        var (ctx, page) = await Open("alice", bot);
        using var _ = ctx;
        // Changes the settings object the page holds; SaveSettings stores them.
        var settings = page.Instance.BotSettings;
        settings.Name = "Tea Room";
        settings.H1 = "Welcome to the tea room";
        settings.Flag_ReadOnly = true;
        settings.HyperParameter_MaxTokens = 2000;
        // Adds a persona; Settings_SelectedPersonaPrompt then refers to the new one, which is
        // given a title.
        page.Instance.Settings_AddPersona();
        page.Instance.Settings_SelectedPersonaPrompt.Title = "Butler";

        // Run on the renderer's dispatcher, as the page's own save would be.
        await page.InvokeAsync(page.Instance.SaveSettings);

        page.WaitForState(() => !page.Instance.IsBusy, Wait);
        // Read back through GetBot, the same path the chat uses to load a bot.
        var saved = await BrownieBotInstance.GetBot(bot);
        Assert.Equal("Tea Room", saved.BotSettings.Name);
        Assert.Equal("Welcome to the tea room", saved.BotSettings.H1);
        Assert.True(saved.BotSettings.Flag_ReadOnly);
        // MaxTokens saved from the settings is read back through OpenAIHyperParameter.
        Assert.Equal(2000, saved.OpenAIHyperParameter.MaxTokens);
        Assert.Equal("Butler", saved.BotSettings.Prompt_PersonaList.Last().Title);
    }

    [Theory]
    [InlineData("", "Be kind.", "{{user_question}}", "Every persona needs a title.")]
    [InlineData("Butler", " ", "{{user_question}}", "Persona 'Butler': the system prompt is empty.")]
    [InlineData("Butler", "Be kind.", "Answer: {{#if polite}}{{user_question}}", "Persona 'Butler': the final prompt is not a valid template")]
    [InlineData("Butler", "Be kind.", "Answer politely.", "Persona 'Butler': the final prompt must contain {{user_question}}")]
    [InlineData("Butler", "Be kind.", "Answer politely: {{user_question}}", null)]
    public void PromptsAreSavedOnlyWithATitleASystemPromptAndAFinalPromptThatTakesTheQuestion(string title, string prompt, string finalPrompt, string? message)
    {
        // The Default persona is accepted, so each case tests only the second persona: a missing
        // title, a blank system prompt, a final prompt that fails to parse, one without
        // {{user_question}}, and a valid one.
        var settings = new BrownieSettings { Prompt_PersonaList = { new() { Title = "Default", Prompt = "Be brief." }, new() { Title = title, Prompt = prompt, FinalPrompt = finalPrompt } } };

        // Returns null when every persona is valid, or else a message.
        var result = settings.EnsurePromptsAreValid();

        // Only the start of the message is compared, as some messages carry more detail after it.
        if (message == null) Assert.Null(result); else Assert.StartsWith(message, result);
    }

    [Fact]
    public async Task UseTabLoadsTheBotIntoTheChatAndTheSwitchShowsItsWork()
    {
        var (ctx, page) = await Open("alice", "hradvisor");
        using var _ = ctx;

        // Switches to the use tab, found by its Thai label.
        await page.InvokeAsync(() => page.FindAll(".nav-tabs .nav-link").Single(t => t.TextContent.Contains("ใช้งาน")).Click());

        page.WaitForAssertion(() => Assert.Contains("Hello! I am the HR Advisor.", page.Markup), Wait);
        // Turns on the switch that shows the bot's work.
        await page.InvokeAsync(() => page.FindAll(".form-switch").Single(s => s.TextContent.Contains("แสดงการทำงาน")).Click());
        // The switch must bring up a .debug-mode element.
        page.WaitForElement(".debug-mode", Wait);
    }
}
