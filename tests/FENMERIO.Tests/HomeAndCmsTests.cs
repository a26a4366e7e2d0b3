/*
 * Renders the portal's Blazor pages with bUnit and checks what they show and do: the sign-out
 * redirect, the role-dependent home menu, the app list read from a blob container, published CMS
 * pages, and the CMS editor's save, attach and load paths. Tests that touch storage call
 * StandIn.UseClientsAs before rendering, and the editor tests also register a StandInTokens token
 * provider for the signed-in user. Blob access uses the development storage connection string, so
 * a local storage emulator must be running. All these tests share the StandIn collection, so xUnit
 * runs them one after another with the other classes in that collection.
 */
using System.Text.Json;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Bunit;
using Bunit.TestDoubles;
using FENMERIO.TorsaTec.BlazorCore;
using FENMERIO.VelvoLix.Components;
using Configuration = FENMERIO.VelvoLix.Core.Configuration;
using FENMERIO.VelvoLix.Pages;
using FENMERIO.VelvoLix.Pages.Apps;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using HomePage = FENMERIO.VelvoLix.Pages.Index;

namespace FENMERIO.Tests;

// The home page, its menu and app list, the published pages and the CMS editor, rendered with bUnit.
[Collection("StandIn")]
public class HomeAndCmsTests
{
    /// <summary>
    /// Upper bound for every WaitForAssertion and WaitForState below. Storage loads end after the
    /// first render, so those checks are retried until they pass or this time runs out.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    [Fact]
    public void SignoutStartsTheSignOutAtTheAuthenticationPage()
    {
        using var ctx = new BunitContext();
        var navigation = ctx.Services.GetRequiredService<BunitNavigationManager>();

        ctx.Render<Signout>();

        // Rendering Signout alone must cause exactly one navigation; Assert.Single fails if the
        // component navigates twice or not at all.
        var entry = Assert.Single(navigation.History);
        Assert.Equal("authentication/logout", entry.Uri);
        // StateFromJson reads back the state passed with the navigation as
        // InteractiveRequestOptions, and its interaction must be a sign-out.
        Assert.Equal(InteractionType.SignOut, entry.StateFromJson<InteractiveRequestOptions>()!.Interaction);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void HomeShowsTheServicesOnlyToUsersWithTheRole(bool withRole)
    {
        using var ctx = new BunitContext();
        // Loose mode lets the page call any JS function without setup, and unplanned calls return
        // default values instead of throwing.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // The app list is stubbed, so the home page renders without reading the app list from
        // storage.
        ctx.ComponentFactories.AddStub<IndexAppList>();
        var auth = ctx.AddAuthorization();
        auth.SetAuthorized("carol@example.com");
        if (withRole) auth.SetRoles("torsatec-user");

        var home = ctx.Render<HomePage>();

        var menu = home.FindAll("header .navigation a").Select(a => a.TextContent).ToList();
        // With the role, all three service links must appear. Without it, the menu must offer
        // Request Access instead.
        Assert.Equal(withRole, menu.Contains("Chat Me") && menu.Contains("Consult Me") && menu.Contains("Content Me"));
        Assert.Equal(!withRole, menu.Contains("Request Access"));
        // Three service blocks with the role, none without it.
        Assert.Equal(withRole ? 3 : 0, home.FindAll("#services .service-block_one").Count);
    }

    [Fact]
    public async Task AppListPutsDisabledAppsLastWithRibbonsAndLinks()
    {
        // A container used only by this test. Public blob access lets the list be read anonymously
        // by its URL.
        var container = new BlobContainerClient("UseDevelopmentStorage=true", "tests-applist");
        await container.CreateIfNotExistsAsync(PublicAccessType.Blob);
        // The four apps cover each case: one disabled, one preview updated 3 days ago, one preview
        // updated 60 days ago, and one that is not a preview.
        var apps = new[]
        {
            new { Title = "Minutes", Link = "/apps/minutes", IsDisabled = true, IsPreview = true, LastUpdated = DateTime.Now.AddDays(-60), Tags = new[] { "audio" } },
            new { Title = "Read4Me", Link = "/apps/read4me", IsDisabled = false, IsPreview = true, LastUpdated = DateTime.Now.AddDays(-3), Tags = new[] { "pdf" } },
            new { Title = "Brownie", Link = "/apps/brownie", IsDisabled = false, IsPreview = true, LastUpdated = DateTime.Now.AddDays(-60), Tags = new[] { "bot" } },
            new { Title = "HR Advisor", Link = "/temjai", IsDisabled = false, IsPreview = false, LastUpdated = DateTime.Now.AddDays(-60), Tags = new[] { "hr" } }
        };
        // Overwrite keeps reruns from failing on the blob left by an earlier run.
        await container.GetBlobClient("torsatec-applist.json").UploadAsync(BinaryData.FromString(JsonConvert.SerializeObject(apps)), overwrite: true);
        // The component is expected to read torsatec-applist.json from the container URL set here,
        // so this must be set before rendering.
        Configuration.Default.Container = container.Uri.ToString();
        using var ctx = new BunitContext();

        var list = ctx.Render<IndexAppList>();

        // Waits until all four cards have rendered, since the list loads after the first render.
        list.WaitForAssertion(() => Assert.Equal(4, list.FindAll(".card.app").Count), Wait);
        // A card with no start button or no ribbon yields null for that field through the
        // null-conditional calls.
        var cards = list.FindAll(".card.app").Select(card => (
            Title: card.QuerySelector("h4")!.TextContent,
            Start: card.QuerySelector("a.btn-outline-primary")?.GetAttribute("href"),
            Ribbon: card.QuerySelector(".ribbon")?.TextContent)).ToList();
        // The disabled app moves to the end with no link and no ribbon. The preview updated 3 days
        // ago shows "Update!", the older preview shows "Preview", and the non-preview app has no
        // ribbon. The enabled apps keep their order from the file in this data.
        Assert.Equal(new[]
        {
            ("Read4Me", "/apps/read4me", "Update!"),
            ("Brownie", "/apps/brownie", "Preview"),
            ("HR Advisor", "/temjai", null),
            ("Minutes", null, null)
        }, cards);
    }

    [Fact]
    public async Task PublishedPageRendersTheSeededBlocksAndOpensImages()
    {
        await StandIn.UseClientsAs("alice");
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.AddAuthorization();

        // StaticRoute "welcome" selects the seeded welcome page.
        var page = ctx.Render<StaticContent>(p => p.Add(c => c.StaticRoute, "welcome"));

        // Waits until the page content has loaded and rendered its heading.
        page.WaitForAssertion(() => page.Find("#cms-content h2"), Wait);
        var content = page.Find("#cms-content");
        Assert.Equal("Welcome to the AI portal", content.QuerySelector("h2")!.TextContent);
        var paragraph = content.QuerySelector("p")!.TextContent;
        // The paragraph must end with the address of the user who last saved the page, and its
        // [Last Updated] token must have been replaced.
        Assert.EndsWith("by alice@example.com.", paragraph);
        Assert.DoesNotContain("[Last Updated]", paragraph);
        Assert.Equal(new[] { "Chat Me", "Content Me", "Consult Me" }, content.QuerySelectorAll("ul li b").Select(b => b.TextContent));
        var image = content.QuerySelector(".cms-image img")!.GetAttribute("src")!;
        // Image sources resolve into the attachments folder for this route in the CMS container.
        Assert.EndsWith("/askmex-data-cms/attachments/welcome/office.svg", image);
        // The first cell of each table row, header row included, in document order.
        Assert.Equal(new[] { "Service", "Chat Me", "HR Advisor" }, content.QuerySelectorAll("table tr td:first-child").Select(td => td.TextContent.Trim()));

        // imageModal takes a JsonElement, and this one carries url and caption the way a click on
        // the image passes them.
        using var click = JsonDocument.Parse(JsonConvert.SerializeObject(new { url = image, caption = "Where to find the portal" }));
        // InvokeAsync runs the handler on the renderer's dispatcher, so the modal renders before
        // the next check.
        await page.InvokeAsync(() => page.Instance.imageModal(click.RootElement));

        // The modal must show the clicked image.
        Assert.Equal(image, page.Find(".modal img").GetAttribute("src"));
    }

    [Fact]
    public async Task PublishedPageShowsListsAsTheEditorSavesThem()
    {
        await StandIn.UseClientsAs("alice");
        // Content in the editor's saved shape: a list block with a style and with nested items
        // that each hold content, meta and items of their own.
        var saved = new
        {
            time = 1796115600000,
            user = "alice@example.com",
            blocks = new[] { new { type = "list", data = new { style = "ordered", meta = new { }, items = new[]
            {
                new { content = "First <b>step</b>", meta = new { }, items = Array.Empty<object>() },
                new { content = "Second step", meta = new { }, items = Array.Empty<object>() }
            } } } }
        };
        // A page is stored as its route plus ".editorjs.json", so "tests/editor-list" reads this
        // blob.
        await new BlobContainerClient("UseDevelopmentStorage=true", "askmex-data-cms").GetBlobClient("tests/editor-list.editorjs.json")
            .UploadAsync(BinaryData.FromString(JsonConvert.SerializeObject(saved)), overwrite: true);
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.AddAuthorization();

        var page = ctx.Render<StaticContent>(p => p.Add(c => c.StaticRoute, "tests/editor-list"));

        // Item text must be "First step", not "First <b>step</b>": the bold tag must render as
        // markup, so TextContent drops it. Escaped text would keep the tag characters and fail.
        page.WaitForAssertion(() => Assert.Equal(new[] { "First step", "Second step" }, page.FindAll("#cms-content ol li").Select(li => li.TextContent)), Wait);
    }

    [Fact]
    public async Task CmsEditorSavesEachChangeAndAttachedImagesInTheWorkspace()
    {
        await StandIn.UseClientsAs("alice");
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Setting up the module lets the editor import /js/cms.js and records the calls made to
        // it.
        ctx.JSInterop.SetupModule("/js/cms.js");
        ctx.AddAuthorization().SetAuthorized("alice@example.com");
        ctx.Services.AddSingleton<IAccessTokenProvider>(new StandInTokens(await StandIn.SignIn("alice")));

        var cms = ctx.Render<Cms>(p => p.Add(c => c.PageRoute, "tests/cms-save"));

        // The editor is busy while it loads the page, and changes are sent only after that.
        cms.WaitForState(() => !cms.Instance.IsBusy, Wait);
        // A new GUID keeps a blob saved by an earlier run from passing this check.
        var text = "Saved at " + Guid.NewGuid();
        var before = cms.Instance.LastSave;
        await cms.InvokeAsync(() => cms.Instance.ContentChanged(
            JsonConvert.SerializeObject(new { time = 1796115600000, blocks = new[] { new { type = "paragraph", data = new { text } } } })));
        // LastSave moves forward only once a save has completed, so this waits for the change
        // above to be stored.
        cms.WaitForState(() => cms.Instance.LastSave > before, Wait);
        // Reads the saved blob back through the editor's own container info.
        var saved = JObject.Parse(await FrontendUtil.GetString(cms.Instance.ContainerInfo, "tests/cms-save.editorjs.json"));
        Assert.Equal(text, (string)saved.SelectToken("blocks[0].data.text"));
        // The save records the signed-in user alongside the blocks.
        Assert.Equal("alice@example.com", (string)saved["user"]);

        // A 1400-pixel-wide PNG and a 20x20 GIF, to check that attachments of each type are
        // handled differently.
        using var wide = new Image<Rgba32>(1400, 20);
        using var png = new MemoryStream();
        wide.SaveAsPng(png);
        using var gif = new MemoryStream();
        new Image<Rgba32>(20, 20).SaveAsGif(gif);
        // AttachFile returns an object whose file.url holds the stored address.
        var webpUrl = (string)JObject.FromObject(await cms.InvokeAsync(() => cms.Instance.AttachFile(png.ToArray(), "wide.png", "image/png"))).SelectToken("file.url");
        var gifUrl = (string)JObject.FromObject(await cms.InvokeAsync(() => cms.Instance.AttachFile(gif.ToArray(), "small.gif", "image/gif"))).SelectToken("file.url");

        // The PNG is stored with ".webp" added to its name, while the GIF keeps its name.
        Assert.EndsWith("/askmex-data-cms/attachments/tests/cms-save/wide.png.webp", webpUrl);
        Assert.EndsWith("/askmex-data-cms/attachments/tests/cms-save/small.gif", gifUrl);
        using var http = new HttpClient();
        using var stored = Image.Load(await http.GetByteArrayAsync(webpUrl));
        // The 1400-pixel width is scaled down to 1280 when the image is stored.
        Assert.Equal(1280, stored.Width);

        // Malformed JSON: the save must fail and alert the user.
        await cms.InvokeAsync(() => cms.Instance.ContentChanged("{ \"blocks\": ["));
        cms.WaitForAssertion(() => Assert.StartsWith("The page could not be saved", (string)ctx.JSInterop.Invocations["alert"].Single().Arguments[0]), Wait);
        // The blob still holds the text from the last good save, so a failed save does not
        // overwrite it.
        Assert.Equal(text, (string)JObject.Parse(await FrontendUtil.GetString(cms.Instance.ContainerInfo, "tests/cms-save.editorjs.json")).SelectToken("blocks[0].data.text"));
    }

    [Fact]
    public async Task CmsEditorDoesNotStartOnAPageThatCannotBeLoaded()
    {
        await StandIn.UseClientsAs("alice");
        // An archived blob cannot be read, as when storage fails for a while.
        var stored = new BlobContainerClient("UseDevelopmentStorage=true", "askmex-data-cms").GetBlobClient("tests/cms-archived.editorjs.json");
        // Uploading without overwrite fails on an existing blob, so any blob from an earlier run
        // is removed first.
        await stored.DeleteIfExistsAsync();
        await stored.UploadAsync(BinaryData.FromString("{\"blocks\":[{\"type\":\"paragraph\",\"data\":{\"text\":\"Kept\"}}]}"));
        await stored.SetAccessTierAsync(AccessTier.Archive);
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var module = ctx.JSInterop.SetupModule("/js/cms.js");
        ctx.AddAuthorization().SetAuthorized("alice@example.com");
        ctx.Services.AddSingleton<IAccessTokenProvider>(new StandInTokens(await StandIn.SignIn("alice")));

        var cms = ctx.Render<Cms>(p => p.Add(c => c.PageRoute, "tests/cms-archived"));

        // A second render means the load attempt has ended.
        cms.WaitForState(() => cms.RenderCount > 1, Wait);
        // The load failure is reported through an alert, and the editor module's CMS function is
        // never called.
        Assert.StartsWith("The page could not be loaded", (string)ctx.JSInterop.Invocations["alert"].Single().Arguments[0]);
        Assert.Empty(module.Invocations["CMS"]);
    }

    [Theory]
    [InlineData(2048, "File Size Limit is")]
    [InlineData(1000, null)]
    public void FilePickerKeepsToTheSizeLimitItIsGiven(int size, string? alert)
    {
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        MemoryStream? opened = null;
        // FileOpen hands the read file over as a MemoryStream, which the test captures.
        var zone = ctx.Render<FileInputZone>(p => p.Add(c => c.FileSizeLimit, 1024).Add(c => c.FileOpen, ms => opened = ms));

        zone.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(new byte[size], "notes.pdf"));

        // Waits for either outcome, since reading the file is asynchronous.
        zone.WaitForAssertion(() => Assert.True(opened != null || ctx.JSInterop.Invocations["alert"].Count > 0), Wait);
        // Without an alert, the opened stream must hold the whole file. With one, no stream is
        // opened.
        Assert.Equal(alert == null ? size : null, opened?.Length);
        if (alert != null) Assert.StartsWith(alert, (string)ctx.JSInterop.Invocations["alert"].Single().Arguments[0]);
    }

    [Fact]
    public async Task CmsEditorSendsAUserWithoutTheWorkspaceHome()
    {
        // This user has no access to the CMS workspace.
        await StandIn.UseClientsAs("bob");
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var module = ctx.JSInterop.SetupModule("/js/cms.js");
        ctx.AddAuthorization().SetAuthorized("bob@example.com");
        ctx.Services.AddSingleton<IAccessTokenProvider>(new StandInTokens(await StandIn.SignIn("bob")));
        var navigation = ctx.Services.GetRequiredService<BunitNavigationManager>();

        var cms = ctx.Render<Cms>(p => p.Add(c => c.PageRoute, "welcome"));

        // The page renders again once OnPageLoaded has ended.
        cms.WaitForState(() => cms.RenderCount > 1, Wait);
        // The alert names the workspace that cannot be opened.
        Assert.Contains("You have no access to the workspace askmex-data-cms", (string)ctx.JSInterop.Invocations["alert"].Single().Arguments[0]);
        // The user is sent to the site root, which is bUnit's base address.
        Assert.Equal("http://localhost/", navigation.Uri);
        Assert.Empty(module.Invocations["CMS"]);
    }
}
