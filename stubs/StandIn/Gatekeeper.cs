// Stands in for the gatekeeper API (AskMeXGateKeeperClient and the Brownie pages): bots with their owners,
// members, share keys and settings; the knowledge usage counts; workspaces with per-user access; publishing a bot workspace file.
// Tables: browniebotinfo (PK "bot", RK bot name), browniemembers (PK e-mail, RK bot name, Role),
// browniebots (the knowledge rows, PK bot name, RK GUID), workspaces (PK e-mail, RK workspace name).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Azure;
using Azure.Data.Tables;
using Azure.Data.Tables.Sas;
using FENMERIO.TorsaTec.Core;
using Microsoft.IdentityModel.Tokens;

public static class Gatekeeper
{
    const string Knowledge = "browniebots", Info = "browniebotinfo", Members = "browniemembers", Workspaces = "workspaces";

    record BotName(string Name);
    record JoinRequest(string Owner, string Bot, string ShareKey);
    record SaveSettings(string Bot, JsonElement Settings);
    record TrackingFilter(string Filter);
    record WorkspaceRequest(string AppId, string WorkspaceName);
    record PublishFileRequest(string FileName, string WorkspaceName);

    static string BotContainer(string bot) => "brownie-" + bot;
    static async Task<TableEntity> FindBot(string bot) => string.IsNullOrEmpty(bot) ? null : await Storage.Row(Info, "bot", bot);
    static async Task<string> RoleOf(HttpContext ctx, string bot) =>
        string.IsNullOrEmpty(bot) ? null : (await Storage.Row(Members, Users.Email(ctx), bot))?.GetString("Role");
    static AsyncPageable<TableEntity> Partition(string table, string pk) =>
        Storage.Table(table).QueryAsync<TableEntity>(TableClient.CreateQueryFilter($"PartitionKey eq {pk}"));
    static JsonNode Settings(TableEntity info) => JsonNode.Parse(info.GetString("Settings") ?? "{}");

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/askmegatekeeper_botnoy_findbot", async (HttpContext ctx) =>
        {
            var bots = new List<object>();
            await foreach (var m in Partition(Members, Users.Email(ctx)))
            {
                var info = await FindBot(m.RowKey);
                if (info != null)
                    bots.Add(new { Name = m.RowKey, Description = Settings(info)["Description"]?.ToString() ?? "" });
            }
            return Results.Json(new { bots });
        });

        api.MapPost("/askmegatekeeper_botnoy_createbot", async (HttpContext ctx, BotName req) =>
        {
            var name = req.Name ?? "";
            if (!System.Text.RegularExpressions.Regex.IsMatch(name, "^[a-z]{3,40}$"))
                return ErrorDetail.Bad("A bot name is 3 to 40 lower-case ASCII letters");
            if (await FindBot(name) != null)
                return ErrorDetail.Bad($"The bot {name} already exists");
            await CreateBot(name, Users.Email(ctx), false, new JsonObject { ["Name"] = name, ["Description"] = "" }.ToJsonString());
            return Results.Json(new { botId = name });
        });

        api.MapGet("/askmegatekeeper_botnoy_getsharekey", async (HttpContext ctx, string bot) =>
        {
            var info = await FindBot(bot);
            if (info == null || await RoleOf(ctx, bot) != "owner")
                return ErrorDetail.Bad("Only the owner of the bot can share it");
            return Results.Json(new { owner = info.GetString("Owner"), bot, shareKey = info.GetString("ShareKey") });
        });

        api.MapPost("/askmegatekeeper_botnoy_joinbot", async (HttpContext ctx, JoinRequest req) =>
        {
            var info = await FindBot(req.Bot);
            if (info == null || info.GetString("ShareKey") != req.ShareKey || !string.Equals(info.GetString("Owner"), req.Owner, StringComparison.OrdinalIgnoreCase))
                return ErrorDetail.Bad("The share token is not valid for this bot");
            if (await RoleOf(ctx, req.Bot) == null)
                await Storage.Table(Members).AddEntityAsync(new TableEntity(Users.Email(ctx), req.Bot) { ["Role"] = "member" });
            return Results.Json(new { botId = req.Bot });
        });

        api.MapGet("/askmegatekeeper_botnoy_adminsas", async (HttpContext ctx, string bot) =>
        {
            var info = await FindBot(bot);
            var role = await RoleOf(ctx, bot);
            if (info == null || role == null)
                return ErrorDetail.Bad($"You are not a member of the bot {bot}");
            return Results.Json(new
            {
                settings = Settings(info),
                SasUrl = Storage.TableSasUrl(Knowledge, TableSasPermissions.Read | TableSasPermissions.Add | TableSasPermissions.Update | TableSasPermissions.Delete, Storage.Life, bot),
                Workspace = await Storage.Workspace(BotContainer(bot)),
                UserRole = role,
                IsPublicBot = info.GetBoolean("IsPublic") ?? false
            });
        });

        api.MapGet("/askmegatekeeper_botnoy_read", async (HttpContext ctx, string bot) =>
        {
            var info = await FindBot(bot);
            if (info == null || (info.GetBoolean("IsPublic") != true && await RoleOf(ctx, bot) == null))
                return ErrorDetail.Bad($"You cannot use the bot {bot}");
            return Results.Json(new { settings = Settings(info), sasUrl = Storage.TableSasUrl(Knowledge, TableSasPermissions.Read, Storage.Life, bot) });
        });

        api.MapPost("/askmegatekeeper_botnoy_savesettings", async (HttpContext ctx, SaveSettings req) =>
        {
            var info = await FindBot(req.Bot);
            if (info == null || await RoleOf(ctx, req.Bot) != "owner")
                return ErrorDetail.Bad("Only the owner of the bot can change its settings");
            if (req.Settings.ValueKind != JsonValueKind.Object)
                return ErrorDetail.Bad("Settings are missing");
            info["Settings"] = req.Settings.GetRawText();
            await Storage.Table(Info).UpdateEntityAsync(info, info.ETag);
            return Results.Json(new { bot = req.Bot });
        });

        api.MapPost("/AskMeGateKeeper_KnowledgeTracking_Read", async (TrackingFilter req) =>
        {
            var prefix = (req.Filter ?? "") + ":";
            var counter = new List<object>();
            await foreach (var row in Partition(PlatformStorage.Tracking, PlatformStorage.TrackingPartition))
            {
                var key = row.GetString("Key");
                if (key.StartsWith(prefix))
                    counter.Add(new { Key = key, DateTime = row.GetString("DateTime"), TotalUsage = row.GetInt32("TotalUsage") ?? 0 });
            }
            return Results.Json(new { counter });
        });

        api.MapGet("/AskMeGateKeeper_Workspaces_List", async (HttpContext ctx) =>
        {
            var list = Users.Find(ctx.RequestServices.GetRequiredService<IConfiguration>(), Users.Email(ctx)).Workspaces
                .Select(w => new { name = w, level = "member" }).ToList();
            await foreach (var row in Partition(Workspaces, Users.Email(ctx)))
                list.Add(new { name = row.RowKey, level = "owner" });
            return Results.Json(list);
        });

        api.MapPost("/AskMeGateKeeper_Workspaces_Access", async (HttpContext ctx, WorkspaceRequest req) =>
        {
            var name = req.WorkspaceName ?? "";
            var allowed = Users.Find(ctx.RequestServices.GetRequiredService<IConfiguration>(), Users.Email(ctx)).Workspaces.Contains(name)
                || await Storage.Row(Workspaces, Users.Email(ctx), name) != null;
            return allowed ? Results.Json(await Storage.Workspace(name)) : ErrorDetail.Bad($"You have no access to the workspace {name}");
        });

        // The files of a workspace as JSON lines (PostStreamingJsonlAsync), one {name, size, contentType} per blob; 204 when it has none.
        api.MapPost("/AskMeGateKeeper_Workspaces_Files", async (HttpContext ctx, WorkspaceRequest req) =>
        {
            var name = req.WorkspaceName ?? "";
            var allowed = Users.Find(ctx.RequestServices.GetRequiredService<IConfiguration>(), Users.Email(ctx)).Workspaces.Contains(name)
                || await Storage.Row(Workspaces, Users.Email(ctx), name) != null;
            if (!allowed)
                return ErrorDetail.Bad($"You have no access to the workspace {name}");
            var lines = new System.Text.StringBuilder();
            await foreach (var b in Storage.Blobs.GetBlobContainerClient(name).GetBlobsAsync())
                lines.Append(JsonSerializer.Serialize(new { name = b.Name, size = b.Properties.ContentLength, contentType = b.Properties.ContentType })).Append('\n');
            return lines.Length == 0 ? Results.NoContent() : Results.Text(lines.ToString(), "application/jsonl");
        });

        // Publishes a file of a bot's workspace: a copy goes into the config container under the path of the file's own
        // URL, which is where a page without the workspace token reads it ({ConfigContainer}/{path}).
        api.MapPost("/AskMeGateKeeper_Workspaces_PublishFile", async (HttpContext ctx, PublishFileRequest req) =>
        {
            var name = req.WorkspaceName ?? "";
            if (!name.StartsWith("brownie-") || await RoleOf(ctx, name["brownie-".Length..]) == null)
                return ErrorDetail.Bad($"You cannot publish files of the workspace {name}");
            var source = Storage.Blobs.GetBlobContainerClient(name).GetBlobClient(req.FileName ?? "");
            if (string.IsNullOrEmpty(req.FileName) || !await source.ExistsAsync())
                return ErrorDetail.Bad($"The file {req.FileName} is not in the workspace {name}");
            var file = (await source.DownloadContentAsync()).Value;
            var target = Storage.Blobs.GetBlobContainerClient(Storage.Config["Storage:ConfigContainer"]).GetBlobClient(source.Uri.AbsolutePath.TrimStart('/'));
            await target.UploadAsync(file.Content, new Azure.Storage.Blobs.Models.BlobUploadOptions { HttpHeaders = new() { ContentType = file.Details.ContentType } });
            return Results.Json(new { url = target.Uri.ToString() });
        });

        api.MapPost("/AskMeGateKeeper_Workspaces_Create", async (HttpContext ctx, WorkspaceRequest req) =>
        {
            var name = Storage.SafeName("", req.WorkspaceName ?? "");
            if (name.Length < 3)
                return ErrorDetail.Bad("A workspace name needs at least 3 letters or digits");
            var mine = await Storage.Row(Workspaces, Users.Email(ctx), name) != null;
            if (!mine && await Storage.Blobs.GetBlobContainerClient(name).ExistsAsync())
                return ErrorDetail.Bad($"The workspace {name} already exists");
            if (!mine)
                await Storage.Table(Workspaces).AddEntityAsync(new TableEntity(Users.Email(ctx), name) { ["AppId"] = req.AppId });
            return Results.Json(await Storage.Workspace(name));
        });
    }

    static async Task CreateBot(string name, string owner, bool isPublic, string settings)
    {
        await Storage.Table(Info).AddEntityAsync(new TableEntity("bot", name)
        {
            ["Owner"] = owner,
            ["ShareKey"] = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(24)),
            ["IsPublic"] = isPublic,
            ["Settings"] = settings
        });
        await Storage.Table(Members).UpsertEntityAsync(new TableEntity(owner, name) { ["Role"] = "owner" });
        if (isPublic)
            await Storage.PublicContainer(BotContainer(name));
        else
            await Storage.Blobs.GetBlobContainerClient(BotContainer(name)).CreateIfNotExistsAsync();
    }

    /// <summary>
    /// Creates each bot of data/bots/&lt;name&gt;.json that does not exist yet: {Owner, IsPublic, Settings, Knowledge:[{RefId,
    /// Question, Answer, QuestionGroup, Url}]}. Each row's vector is the embedding of its question and answer.
    /// </summary>
    public static async Task SeedAsync()
    {
        var folder = Path.Combine(Storage.DataFolder, "bots");
        if (!Directory.Exists(folder)) return;
        foreach (var file in Directory.GetFiles(folder, "*.json"))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            if (await FindBot(name) != null) continue;
            var bot = JsonNode.Parse(File.ReadAllText(file));
            var owner = bot["Owner"].ToString();
            foreach (var k in bot["Knowledge"].AsArray())
            {
                var story = $"Question:\n{k["Question"]}\nAnswer:\n{k["Answer"]}";
                await Storage.Table(Knowledge).AddEntityAsync(new TableEntity(name, Guid.NewGuid().ToString())
                {
                    ["RefId"] = k["RefId"]?.ToString(),
                    ["Question"] = k["Question"]?.ToString(),
                    ["Answer"] = k["Answer"]?.ToString(),
                    ["QuestionGroup"] = k["QuestionGroup"]?.ToString(),
                    ["Url"] = k["Url"]?.ToString(),
                    ["GeneratedStory"] = story,
                    ["VectorBase64"] = EmbeddingsChunk.Compress(Model.Embed(story)),
                    ["CreatorUserEmail"] = owner,
                    ["UserEmail"] = owner,
                    ["IsDisabled"] = false
                });
            }
            await CreateBot(name, owner, bot["IsPublic"]?.GetValue<bool>() ?? false, bot["Settings"].ToJsonString());
        }
    }
}
