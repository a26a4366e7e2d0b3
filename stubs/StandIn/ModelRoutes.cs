// Stands in for the platform API's language-model, embedding, vector search, translation,
// tool-selection and PDF layout analysis routes. Replies come from Model, the index from
// VectorIndexStore, the PDF analysis from PdfPig.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using FENMERIO.TorsaTec.Core;
using FENMERIO.TorsaTec.VectorSearch;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;


public static class ModelRoutes
{
    // Request bodies arrive camelCase (PostAsJsonAsync) or PascalCase (Newtonsoft): read both.
    static readonly JsonSerializerOptions Read = new(JsonSerializerDefaults.Web);
    // Answers keep the exact property names written here.
    static readonly JsonSerializerOptions Write = new() { PropertyNamingPolicy = null, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    record ChatRequest(string Model, List<ChatMessage> Messages);
    record PromptRequest(string Prompt);
    record ContentRequest(string Content);
    record TranslateRequest(string Text, string To);
    record FunctionSelectRequest(string UserQuestion);
    record ExtractPdfRequest(string PdfBlobUri, string AnalysisBlobUri);

    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("completions", async (HttpRequest req) =>
        {
            var body = await Body<ChatRequest>(req);
            if (body?.Messages == null) return ErrorDetail.Bad("messages is required");
            var reply = Model.Reply(body.Messages);
            var promptTokens = body.Messages.Sum(m => CountTokens(m.Content));
            var completionTokens = CountTokens(reply);
            return Results.Json(new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model = body.Model,
                choices = new[] { new { index = 0, finish_reason = "stop", message = new { role = "assistant", content = reply } } },
                usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens, total_tokens = promptTokens + completionTokens }
            }, Write);
        });

        // HttpRequest rather than HttpContext, so these are not plain RequestDelegates and the
        // group's endpoint filters apply to them too.
        api.MapPost("completion_streaming", async (HttpRequest req) =>
        {
            var ctx = req.HttpContext;
            var body = await Body<ChatRequest>(req);
            if (body?.Messages == null)
            {
                await ErrorDetail.Bad("messages is required").ExecuteAsync(ctx);
                return;
            }
            await Stream(ctx, Model.Reply(body.Messages));
        });

        api.MapPost("completion_vision", async (HttpRequest req) =>
        {
            var ctx = req.HttpContext;
            var form = await req.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null)
            {
                await ErrorDetail.Bad("file is required").ExecuteAsync(ctx);
                return;
            }
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var promptJson = form["prompt"].ToString();
            var prompt = promptJson.StartsWith('"') ? JsonSerializer.Deserialize<string>(promptJson) : promptJson;
            await Stream(ctx, Model.DescribeImage(ms.ToArray(), prompt));
        }).DisableAntiforgery();

        api.MapPost("askme_instruct", async (HttpRequest req) =>
        {
            var body = await Body<PromptRequest>(req);
            return Results.Json(new { response = Model.Reply(body?.Prompt ?? "") }, Write);
        });

        api.MapPost("askme_embeddings", async (HttpRequest req) =>
        {
            var body = await Body<ContentRequest>(req);
            if (body?.Content == null) return ErrorDetail.Bad("content is required");
            return EmbeddingAnswer(body.Content);
        });

        api.MapPost("embedding_generative", async (HttpRequest req) =>
        {
            var body = await Body<PromptRequest>(req);
            if (body?.Prompt == null) return ErrorDetail.Bad("prompt is required");
            return EmbeddingAnswer(Model.Reply(body.Prompt));
        });

        api.MapPost("vectorsearch", async (HttpRequest req) =>
        {
            var body = await Body<VectorSearchRequest>(req);
            if (string.IsNullOrEmpty(body?.Query)) return ErrorDetail.Bad("query is required");
            var hits = await VectorIndexStore.SearchAsync(body.Query, body.Scope, body.Field, body.VectorK, body.HitLimit);
            return Results.Json(hits, Write);
        });

        api.MapPost("vectorsearch_upsert", async (HttpRequest req) =>
        {
            var body = await Body<VectorIndexDocument>(req);
            if (string.IsNullOrEmpty(body?.id) || string.IsNullOrEmpty(body.scope)) return ErrorDetail.Bad("id and scope are required");
            await VectorIndexStore.UpsertAsync(body);
            return Results.Json(new { body.id, body.scope }, Write);
        });

        api.MapPost("translate", async (HttpRequest req) =>
        {
            var body = await Body<TranslateRequest>(req);
            if (body?.Text == null) return ErrorDetail.Bad("text is required");
            return Results.Json(new { translated = Model.Translate(body.Text, body.To) }, Write);
        });

        api.MapPost("AskMeXCore_SpaceFunctionSelect", async (HttpRequest req) =>
        {
            var body = await Body<FunctionSelectRequest>(req);
            if (string.IsNullOrEmpty(body?.UserQuestion)) return ErrorDetail.Bad("userQuestion is required");
            return Results.Json(Model.SelectFunctions(body.UserQuestion), Write);
        });
    }

    // The PDF analysis is called through the gatekeeper client, which sends no X-GCOpenAI-Company.
    public static void MapGatekeeper(RouteGroupBuilder api)
    {
        api.MapPost("DocumentIntelligence_ExtractPdf", async (HttpRequest req) =>
        {
            var body = await Body<ExtractPdfRequest>(req);
            if (string.IsNullOrEmpty(body?.PdfBlobUri) || string.IsNullOrEmpty(body.AnalysisBlobUri)) return ErrorDetail.Bad("pdfBlobUri and analysisBlobUri are required");
            var pdf = await StoredBlob(body.PdfBlobUri).DownloadContentAsync();
            var analysis = AnalyzePdf(pdf.Value.Content.ToArray());
            if (analysis == null) return ErrorDetail.Bad("The PDF has no text to analyse");
            await StoredBlob(body.AnalysisBlobUri).UploadAsync(new BinaryData(JsonSerializer.SerializeToUtf8Bytes(analysis, Write)),
                new BlobUploadOptions { HttpHeaders = new BlobHttpHeaders { ContentType = "application/json" } });
            return Results.Json(new { isCompeletedByCache = false, isCompleted = true, jobId = Guid.NewGuid().ToString() }, Write);
        });
    }

    public static Task SeedAsync(IConfiguration config) => VectorIndexStore.SeedAsync(config);

    static async Task<T> Body<T>(HttpRequest req)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(req.Body, Read);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    static IResult EmbeddingAnswer(string text) => Results.Json(new
    {
        EmbeddingsChunks = new[] { new { Chunk = text, Base64EncodedEmbeddings = EmbeddingsChunk.Compress(Model.Embed(text)) } }
    }, Write);

    // One JSON string per line, flushed per line, then the end marker.
    static async Task Stream(HttpContext ctx, string reply)
    {
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        foreach (Match token in Regex.Matches(reply, @"\s*\S+"))
        {
            await ctx.Response.WriteAsync(JsonSerializer.Serialize(token.Value, Write) + "\n");
            await ctx.Response.Body.FlushAsync();
            // Tokens come one by one, as from a model, so the pages' streaming view can be seen.
            await Task.Delay(10);
        }
        await ctx.Response.WriteAsync("[STREAMING-DONE]\n");
    }

    /// <summary>
    /// Usage counts regex matches of words and single punctuation marks, not the tokenizer tokens
    /// that OpenAI-style chat completions report; "Hello, world!" counts 4 ("Hello", ",", "world",
    /// "!").
    /// </summary>
    static int CountTokens(string text) => Regex.Matches(text ?? "", @"\w+|[^\w\s]").Count;

    // The blob behind a storage URL (with or without SAS), reached with the account key.
    static BlobClient StoredBlob(string uri)
    {
        var parts = new BlobUriBuilder(new Uri(uri));
        return Storage.Blobs.GetBlobContainerClient(parts.BlobContainerName).GetBlobClient(parts.BlobName);
    }

    // Layout analysis in the shape DocumentIntelligenceAnalysis reads: units are inches from the
    // top-left corner; one section per page under a root section; images become figures.
    static object AnalyzePdf(byte[] data)
    {
        using var document = PdfDocument.Open(data);
        var content = new System.Text.StringBuilder();
        var pages = new List<object>();
        var paragraphs = new List<(object json, int page)>();
        var figures = new List<object>();
        var sectionsByPage = new List<List<string>>();

        foreach (var page in document.GetPages())
        {
            double h = page.Height;
            double[] Polygon(PdfRectangle r) => new[]
            {
                r.Left / 72, (h - r.Top) / 72, r.Right / 72, (h - r.Top) / 72,
                r.Right / 72, (h - r.Bottom) / 72, r.Left / 72, (h - r.Bottom) / 72
            };
            var pageStart = content.Length;
            var words = new List<object>();
            var lines = new List<object>();
            var pageParagraphs = new List<string>();
            var blocks = UnsupervisedReadingOrderDetector.Instance.Get(DocstrumBoundingBoxes.Instance.GetBlocks(page.GetWords())).ToList();
            var sizes = blocks.SelectMany(b => b.TextLines).SelectMany(l => l.Words).SelectMany(w => w.Letters).Select(l => l.PointSize).OrderBy(s => s).ToList();
            var median = sizes.Count == 0 ? 0 : sizes[sizes.Count / 2];
            var largest = blocks.Count == 0 ? 0 : blocks.Max(BlockSize);

            foreach (var block in blocks)
            {
                var blockStart = content.Length;
                foreach (var line in block.TextLines)
                {
                    var lineStart = content.Length;
                    for (int i = 0; i < line.Words.Count; i++)
                    {
                        var word = line.Words[i];
                        if (i > 0) content.Append(' ');
                        // Every word gets confidence 1.0, whereas Azure Document Intelligence
                        // scores each word on its own.
                        words.Add(new { content = word.Text, polygon = Polygon(word.BoundingBox), confidence = 1.0, span = new { offset = content.Length, length = word.Text.Length } });
                        content.Append(word.Text);
                    }
                    lines.Add(new { content = content.ToString(lineStart, content.Length - lineStart), polygon = Polygon(line.BoundingBox), spans = new[] { new { offset = lineStart, length = content.Length - lineStart } } });
                    content.Append('\n');
                }
                var text = string.Join(" ", block.TextLines.Select(l => string.Join(" ", l.Words.Select(w => w.Text))));
                var box = block.BoundingBox;
                string role = null;
                // Roles come from text patterns and average font sizes of PdfPig blocks rather
                // than from the Document Intelligence layout model, and no footnote role is ever
                // given; a block reading "Page 3 of 10" becomes pageNumber before any other test
                // runs.
                if (Regex.IsMatch(text, @"^\s*(page\s*)?\d+(\s*(of|/)\s*\d+)?\s*$", RegexOptions.IgnoreCase)) role = "pageNumber";
                else if (text.Length < 60 && box.Bottom > h * 0.95) role = "pageHeader";
                else if (text.Length < 60 && box.Top < h * 0.05) role = "pageFooter";
                else if (page.Number == 1 && BlockSize(block) == largest && largest > median * 1.2) role = "title";
                else if (block.TextLines.Count == 1 && BlockSize(block) > median * 1.15) role = "sectionHeading";

                pageParagraphs.Add($"/paragraphs/{paragraphs.Count}");
                paragraphs.Add((new
                {
                    spans = new[] { new { offset = blockStart, length = content.Length - 1 - blockStart } },
                    boundingRegions = new[] { new { pageNumber = page.Number, polygon = Polygon(box) } },
                    role,
                    content = text
                }, page.Number));
            }
            var k = 0;
            foreach (var image in page.GetImages())
            {
                // Each figure is only the box of an embedded image, with empty spans and elements,
                // whereas Document Intelligence links a figure to its caption and the text inside
                // it.
                figures.Add(new
                {
                    id = $"{page.Number}.{++k}",
                    boundingRegions = new[] { new { pageNumber = page.Number, polygon = Polygon(image.BoundingBox) } },
                    spans = Array.Empty<object>(),
                    elements = Array.Empty<string>()
                });
            }
            // The page angle is fixed at 0, whereas Document Intelligence reports the measured
            // text rotation of each page.
            pages.Add(new
            {
                pageNumber = page.Number,
                angle = 0.0,
                width = page.Width / 72,
                height = h / 72,
                unit = "inch",
                words,
                lines,
                spans = new[] { new { offset = pageStart, length = content.Length - pageStart } }
            });
            if (pageParagraphs.Count > 0) sectionsByPage.Add(pageParagraphs);
        }
        if (paragraphs.Count == 0) return null;

        var sections = new List<object>
        {
            new { spans = new[] { new { offset = 0, length = content.Length } }, elements = sectionsByPage.Select((_, i) => $"/sections/{i + 1}").ToArray() }
        };
        sections.AddRange(sectionsByPage.Select(s => new { spans = Array.Empty<object>(), elements = s.ToArray() }));
        var now = DateTime.UtcNow;
        // Tables and styles are always empty here, though the Document Intelligence layout model
        // fills both.
        return new
        {
            status = "succeeded",
            createdDateTime = now,
            lastUpdatedDateTime = now,
            analyzeResult = new
            {
                apiVersion = "1",
                modelId = "pdfpig-layout",
                stringIndexType = "utf16CodeUnit",
                content = content.ToString(),
                pages,
                tables = Array.Empty<object>(),
                paragraphs = paragraphs.Select(p => p.json).ToList(),
                styles = Array.Empty<object>(),
                contentFormat = "text",
                sections,
                figures
            }
        };
    }

    static double BlockSize(UglyToad.PdfPig.DocumentLayoutAnalysis.TextBlock block)
    {
        var letters = block.TextLines.SelectMany(l => l.Words).SelectMany(w => w.Letters).ToList();
        return letters.Count == 0 ? 0 : letters.Average(l => l.PointSize);
    }
}
