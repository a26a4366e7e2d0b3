/*
 * Checks RunHandlebars, a string extension that renders a Handlebars-style template against a data
 * object. The data is shaped like EditorJS blocks and built as Newtonsoft JObjects or anonymous
 * objects. The tests cover each loops over JArrays, including a nested loop and one reached
 * through an anonymous wrapper, and if blocks over JValue booleans and empty strings. They also
 * check that output is left unescaped and that many distinct templates render correctly from
 * parallel threads. Squash normalises the gaps that empty if blocks leave.
 */
using FENMERIO.TorsaTec.PromptTemplate;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FENMERIO.Tests;

// Templates and data shaped like the EditorJS blocks that StaticContent renders.
public class PromptTemplateUtilTests
{
    /// <summary>
    /// A null separator array splits on any whitespace. Dropping empty entries and joining with one
    /// space collapses runs and trims the ends, so "  background  &lt;gif&gt;" becomes "background
    /// &lt;gif&gt;".
    /// </summary>
    static string Squash(string s) => string.Join(" ", s.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

    [Fact]
    public void ListBlockEachWalksJArrayInsideAnonymousContext()
    {
        var jo = JObject.Parse("""{ "style": "ordered", "items": ["First", "Second <b>bold</b>"] }""");

        // {{@index}} counts from zero and {{this}} is each JArray item. The JObject is reached as
        // the anonymous object's jo member.
        string html = "<{{tag}}>{{#each jo.items}}<li>{{@index}}:{{this}}</li>{{/each}}</{{tag}}>".RunHandlebars(new { tag = "ol", jo });

        // Output is not HTML-escaped.
        Assert.Equal("<ol><li>0:First</li><li>1:Second <b>bold</b></li></ol>", html);
    }

    [Fact]
    public void ImageBlockIfFollowsJValueBooleansAndEmptyCaption()
    {
        var jo = JObject.Parse("""{ "file": { "url": "/cms/cat.gif" }, "caption": "", "withBorder": false, "withBackground": true, "stretched": false }""");
        // Added after parsing, so a JValue set through the indexer is tested alongside the parsed
        // ones.
        jo["gif"] = true;
        const string template = "{{#if withBorder}}bordered{{/if}} {{#if withBackground}}background{{/if}} {{#if caption}}<caption>{{caption}}</caption>{{/if}} {{#if gif}}<gif src=\"{{file.url}}\">{{else}}<img src=\"{{file.url}}\">{{/if}}";

        // Traced: withBorder false renders nothing, the empty caption counts as false, and gif
        // true picks the first branch. This gives " background  <gif src=...>" before Squash.
        Assert.Equal("background <gif src=\"/cms/cat.gif\">", Squash(template.RunHandlebars(jo)));

        jo["caption"] = "A \"cat\"";
        jo["withBorder"] = true;
        jo["gif"] = false;
        // The quotes inside the caption come through unescaped.
        Assert.Equal("bordered background <caption>A \"cat\"</caption> <img src=\"/cms/cat.gif\">", Squash(template.RunHandlebars(jo)));
    }

    [Fact]
    public void TableBlockNestedEachPrintsCellValues()
    {
        var jo = JObject.Parse("""{ "withHeadings": false, "content": [["Name", "Qty"], ["Pens", 12]] }""");

        // Inside the inner each, this is one cell, and the number 12 prints as "12".
        string html = "{{#each content}}<tr>{{#each this}}<td>{{this}}</td>{{/each}}</tr>{{/each}}".RunHandlebars(jo);

        Assert.Equal("<tr><td>Name</td><td>Qty</td></tr><tr><td>Pens</td><td>12</td></tr>", html);
    }

    [Fact]
    public void NewTemplatesRenderedFromManyThreadsAtOnce()
    {
        // The run id makes every template text unique to this test run, so no template used
        // elsewhere can match one of these.
        var run = Guid.NewGuid().ToString("N");
        var expected = Enumerable.Range(0, 2500).Select(i => $"{run}-{i}:Pens").ToArray();
        var rendered = new string[expected.Length];

        // Twice, so the second round reads what the first one cached.
        for (int round = 0; round < 2; round++)
        {
            // The doubled braces in the interpolated string produce {{name}}. Index 7 renders
            // "<run>-7:{{name}}" to "<run>-7:Pens", and each index writes only its own slot.
            Parallel.For(0, rendered.Length, i => rendered[i] = $"{run}-{i}:{{{{name}}}}".RunHandlebars(new { name = "Pens" }));
            Assert.Equal(expected, rendered);
        }
    }
}
