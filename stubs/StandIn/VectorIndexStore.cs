// Stands in for the platform's vector index: records kept in the Azurite table "vectorindex"
// (PartitionKey = scope, vector in EmbeddingsChunk's compressed form), searched by cosine
// similarity of MiniLM vectors. At start it indexes the seeded cube documents.
using System.Text.Json;
using System.Text.RegularExpressions;
using Azure.Data.Tables;
using FENMERIO.TorsaTec.Core;
using FENMERIO.TorsaTec.VectorSearch;


/// <summary>
/// The Task that creates the table is cached in _table, so the creation starts on first use and
/// later calls await that same Task. UpsertAsync embeds the content only when the document carries
/// no vector. SearchAsync loads every row of the scope, or of the whole table when scope is empty,
/// and ranks the rows in memory. SeedAsync compares each paragraph with the content stored under
/// the same row key, so only new or changed paragraphs are embedded and written again.
/// </summary>
public static class VectorIndexStore
{
    const string TableName = "vectorindex";

    static Task<TableClient> _table;

    static Task<TableClient> Table() => _table ??= Create();

    static async Task<TableClient> Create()
    {
        var table = Storage.Tables.GetTableClient(TableName);
        await table.CreateIfNotExistsAsync();
        return table;
    }

    // Row keys may not hold '/', '\', '#', '?' or control characters.
    static string RowKey(string id) => Regex.Replace(id, @"[/\\#?\p{Cc}]", "_");

    public static async Task UpsertAsync(VectorIndexDocument doc)
    {
        var vector = doc.vector ?? Model.Embed(doc.content);
        var table = await Table();
        await table.UpsertEntityAsync(new TableEntity(doc.scope, RowKey(doc.id))
        {
            ["id"] = doc.id,
            ["documentReference"] = doc.documentReference,
            ["documentField"] = doc.documentField,
            ["content"] = doc.content,
            ["contentSplitIndex"] = doc.contentSplitIndex,
            ["scope"] = doc.scope,
            ["vector"] = EmbeddingsChunk.Compress(vector)
        }, TableUpdateMode.Replace);
    }

    // The vectorK nearest records, then the best record of each document, at most hitLimit;
    // score is the distance 1 - cosine similarity.
    public static async Task<List<VectorIndexDocumentResult>> SearchAsync(string query, string scope, string field, int vectorK, int hitLimit)
    {
        var q = Model.Embed(query);
        var qMagnitude = EmbeddingsChunk.Magnitude(q);
        var table = await Table();
        var filter = string.IsNullOrEmpty(scope) ? null : TableClient.CreateQueryFilter($"PartitionKey eq {scope}");
        var scored = new List<(TableEntity e, double similarity)>();
        await foreach (var e in table.QueryAsync<TableEntity>(filter))
        {
            if (!string.IsNullOrEmpty(field) && e.GetString("documentField") != field) continue;
            var v = EmbeddingsChunk.Decompress(e.GetString("vector"));
            scored.Add((e, EmbeddingsChunk.CosineSimilarity(q, v, qMagnitude, EmbeddingsChunk.Magnitude(v))));
        }
        return scored
            .OrderByDescending(s => s.similarity)
            .Take(Math.Max(vectorK, 1))
            .DistinctBy(s => s.e.GetString("documentReference"))
            .Take(Math.Max(hitLimit, 1))
            .Select(s => new VectorIndexDocumentResult
            {
                score = 1 - s.similarity,
                documentReference = s.e.GetString("documentReference"),
                documentField = s.e.GetString("documentField"),
                content = s.e.GetString("content"),
                contentSplitIndex = s.e.GetInt32("contentSplitIndex") ?? 0,
                scope = s.e.GetString("scope")
            })
            .ToList();
    }

    // Indexes data/cubes/<scope>/<doc>.json ({"Document": {Title, Url, Content}}), one record per
    // paragraph of Content. Records whose content is unchanged keep their stored vector.
    public static async Task SeedAsync(IConfiguration config)
    {
        var folder = Path.Combine(Storage.DataFolder ?? config["Seed:DataFolder"] ?? ".", "cubes");
        if (!Directory.Exists(folder)) return;
        var table = await Table();
        foreach (var scopeDir in Directory.GetDirectories(folder))
        {
            var scope = Path.GetFileName(scopeDir);
            var stored = new Dictionary<string, string>();
            await foreach (var e in table.QueryAsync<TableEntity>(TableClient.CreateQueryFilter($"PartitionKey eq {scope}")))
            {
                stored[e.RowKey] = e.GetString("content");
            }
            foreach (var file in Directory.GetFiles(scopeDir, "*.json"))
            {
                var doc = Path.GetFileNameWithoutExtension(file);
                using var json = JsonDocument.Parse(await File.ReadAllTextAsync(file));
                var d = json.RootElement.GetProperty("Document");
                var title = d.GetProperty("Title").GetString();
                var paragraphs = Regex.Split(d.GetProperty("Content").GetString() ?? "", @"\r?\n\s*\r?\n")
                    .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
                for (int i = 0; i < paragraphs.Count; i++)
                {
                    var record = new VectorIndexDocument
                    {
                        id = $"{scope}/{doc}/{i}",
                        documentReference = $"{scope}/{doc}",
                        documentField = "Content",
                        content = $"{title}: {paragraphs[i]}",
                        contentSplitIndex = i,
                        scope = scope
                    };
                    if (stored.TryGetValue(RowKey(record.id), out var content) && content == record.content) continue;
                    await UpsertAsync(record);
                }
            }
        }
    }
}
