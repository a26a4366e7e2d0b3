/*
 * Serves any path not claimed by another page as a content page. It fetches the page's Editor.js
 * JSON from blob storage, renders each block to HTML through a table of renderers keyed by block
 * type, and shows the result as raw markup. After the first render it hands JavaScript a reference
 * to itself, so a click on an image can call imageModal and open the modal. Dispose releases that
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BlazorBootstrap;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.BlazorCore;
using FENMERIO.TorsaTec.PromptTemplate;

namespace FENMERIO.VelvoLix.Pages;

[Route("/{*staticRoute}")]
public partial class StaticContent : ComponentBase, IDisposable
{
    private DotNetObjectReference<StaticContent>? _ThisPageRef;

    [Parameter]
    public string? StaticRoute { get; set; }
    [Inject]
    public NavigationManager? NavigationManager { get; set; }
    [Inject]
    public IJSRuntime? JS { get; set; }
    
    protected override async Task OnInitializedAsync()
    {
        // For StaticRoute "help/faq" the fetched address is this base followed by
        // "/help/faq.editorjs.json".
        string url = AskMeXGateKeeperClient.Instance.BlobStorageBaseAddress + "askmex-data-cms";
        JObject cmsPage;

        try
        {
            cmsPage = await Util.GetJObjectFromUrl(url + "/" + this.StaticRoute + ".editorjs.json");
        }
        catch (Exception exception)
        {
            // Returning here leaves RenderOutput at its default "nothing at this address" message.
            Console.WriteLine("Could not fetch CMS data: " + exception.Message);
            return;
        }

        var sbOutput = new StringBuilder();
        // Each block is rendered with the whole page object as context, so paragraph blocks can
        // read the page's "time" and "user" values.
        JArray blocks = (JArray) cmsPage["blocks"];
        foreach (JObject block in blocks)
            sbOutput.AppendLine(this.RenderBlock(block, cmsPage));
        // A MarkupString is inserted as HTML without encoding, so tags from the renderers and from
        // the CMS text render as markup.
        this.RenderOutput = (MarkupString)sbOutput.ToString();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        // The reference is created only after the first render and passed to setDotNetHelper,
        // which lets page script invoke the JSInvokable imageModal method.
        _ThisPageRef = DotNetObjectReference.Create(this);
        await JS!.InvokeVoidAsync("setDotNetHelper", _ThisPageRef);
    }

    public void Dispose()
    {
        _ThisPageRef?.Dispose();
    }

    public MarkupString RenderOutput { get; set; } = (MarkupString) "<div>There is nothing at this address</div>";
    
    /// <summary>
    /// Each renderer receives a block's "data" object and the full page object and returns an HTML
    /// fragment; block types without an entry render as "(Unknown Block)".
    /// </summary>
    private Dictionary<string, Func<JObject, JObject, string>> _renderers = new Dictionary<string, Func<JObject, JObject, string>>()
        {
            {
                "header", (jo, ctx) => $"<h{jo["level"]}>{jo["text"]}</h{jo["level"]}>"
            },
            {
                "paragraph", (jo, ctx) =>
                {
                    string paragraphRes = (string) jo["text"];
                    // "time" is read as milliseconds since the Unix epoch and shown in local time
                    // with the pattern "dd MMMM yyyy, HH:mm".
                    paragraphRes = paragraphRes.Replace("[Last Updated]", DateTimeOffset.FromUnixTimeMilliseconds((long)ctx["time"]).ToLocalTime().ToString("dd MMMM yyyy, HH:mm"));
                    paragraphRes = paragraphRes.Replace("[User]", (string)ctx["user"]);
                    return $"<p>{paragraphRes}</p>";
                }
                
            },
            {
                "list", (jo, ctx) =>
                {
                    // Any style other than "unordered" produces an ordered list.
                    string tag = (string) jo["style"] == "unordered" ? "ul" : "ol";
                    
                    // Items are strings, or {content, meta, items} objects as the editor's list tool saves them.
                    return PromptTemplateUtil.RunHandlebars(@"<{{tag}}>
                            {{#each jo.items}}
                                <li>{{#if content}}{{content}}{{else}}{{this}}{{/if}}</li>
                            {{/each}}
                        </{{tag}}>", new { tag, jo });
                }
            },
            
            {
                "image", (jo, ctx) =>
                {
                    // The computed "gif" flag is written into the data object so the template can
                    // choose the no-autoplay-gif element over a plain img.
                    jo["gif"] = ((string)jo["file"]["url"]).EndsWith("gif");
                    
                    return PromptTemplateUtil.RunHandlebars(@"
<div 
    {{#if withBorder}}bordered{{/if}}
    {{#if withBackground}}background{{/if}}
    {{#if stretched}}stretched{{/if}}

    class=""cms-image"" onclick=""callDotNet('imageModal', { url: '{{file.url}}', caption: '{{caption}}' })"">
    
    {{#if caption}}
    <caption>{{caption}}</caption>
    {{/if}}
    {{#if gif}}
    <no-autoplay-gif src=""{{file.url}}"" height=""300""></no-autoplay-gif>
    <i class=""bi bi-play-circle""></i>
    {{else}}
    <img src=""{{file.url}}"" />
    {{/if}}
</div>
", jo);
                }
            },
            {"table", (jo, ctx) =>
                {
                    // "content" is read as an array of rows, each row an array of cell values,
                    // which become one tr per row and one td per cell.
                    return PromptTemplateUtil.RunHandlebars(@"
<table class=""table"">
    <tbody>
    {{#each content}}
        <tr>
        {{#each this}}
            <td>
                {{this}}
            </td>
        {{/each}}
        </tr>
    {{/each}}
    </tbody>
</table>

", jo);

                }
            }
        };

    private string RenderBlock(JObject b, JObject ctx)
    {
        string type = (string)b["type"];

        if (_renderers.TryGetValue(type, out var renderer))
        {
            // Only the block's "data" object is passed on, while the full page object travels
            // along as context.
            return renderer((b["data"] as JObject)!, ctx);
        }
        else
        {
            return "(Unknown Block)";
        }
    }

    [JSInvokable]
    public void imageModal(System.Text.Json.JsonElement parameter)
    {
        // The JavaScript caller must send an object with "url" and "caption" properties, because
        // GetProperty throws when either one is missing.
        ImageModalUrl = parameter.GetProperty("url").GetString();
        ImageModalTitle = parameter.GetProperty("caption").GetString();
        // StateHasChanged is called before ShowAsync so the modal's bound URL and title are
        // updated when it opens.
        StateHasChanged();
        ImageModal.ShowAsync();
    }

    public Modal ImageModal { get; set; }

    public string? ImageModalUrl { get; set; }

    public string? ImageModalTitle { get; set; }
}
