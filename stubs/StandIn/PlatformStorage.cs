// Stands in for the platform API's storage routes (GCOpenAIPlatform): SAS tokens for the search, ConsultMe
// and DocuMining containers, feedback stored as FeedbackEntry rows, and knowledge usage counts.
using Azure.Data.Tables;
using Azure.Storage.Sas;
using FENMERIO.TorsaTec.Feedback;

public static class PlatformStorage
{
    public const string Tracking = "knowledgetracking", TrackingPartition = "usage";
    static readonly SemaphoreSlim TrackingLock = new(1, 1);

    record TrackUsage(string Method, string CubeName, string DocId, string Botname, string GroupName, string KnowledgeRowKey, string UserId, string UserPrompt);

    static async Task<object> Container(string container, BlobContainerSasPermissions p) => new
    {
        ContainerUrl = Storage.ContainerUrl(container),
        ExpiresOn = DateTimeOffset.UtcNow.Add(Storage.Life),
        SASToken = await Storage.ContainerSas(container, p, Storage.Life)
    };

    public static void Map(RouteGroupBuilder api)
    {
        var config = Storage.Config;

        // The client keeps this token for the life of the page and gets no ExpiresOn, so it lasts a day.
        api.MapGet("/vectorsearch_sastoken", async () => Results.Json(new
        {
            ContainerUrl = Storage.ContainerUrl(config["Storage:SearchContainer"]) + "/",
            SASToken = await Storage.ContainerSas(config["Storage:SearchContainer"], BlobContainerSasPermissions.Read, TimeSpan.FromDays(1))
        }));

        api.MapGet("/askmecube_getsastoken", async (HttpContext ctx) =>
        {
            var container = Storage.SafeName("consultme-", Users.Email(ctx));
            var expiresOn = DateTimeOffset.UtcNow.Add(Storage.Life);
            var sas = await Storage.ContainerSas(container, BlobContainerSasPermissions.Read | BlobContainerSasPermissions.Create
                | BlobContainerSasPermissions.Write | BlobContainerSasPermissions.Delete | BlobContainerSasPermissions.List, Storage.Life);
            var docs = new List<string>();
            await foreach (var b in Storage.Blobs.GetBlobContainerClient(container).GetBlobsAsync())
                if (!b.Name.Contains('/') && b.Name.EndsWith(".json"))
                    docs.Add(b.Name);
            return Results.Json(new { ContainerUrl = Storage.ContainerUrl(container), SASToken = sas, ExpiresOn = expiresOn, Docs = docs });
        });

        api.MapGet("/documining_adminsastoken", async () =>
            Results.Json(await Container(config["Storage:DocuMiningAdminContainer"], BlobContainerSasPermissions.All)));
        api.MapGet("/documining_container_sastoken", async () =>
            Results.Json(await Container(config["Storage:DocuMiningContainer"], BlobContainerSasPermissions.Read | BlobContainerSasPermissions.List)));
        api.MapGet("/documining_containerupload_sastoken", async () =>
            Results.Json(await Container(config["Storage:DocuMiningContainer"], BlobContainerSasPermissions.All)));

        api.MapPost("/torsatec_capturefeedback", async (HttpContext ctx, FeedbackSubmission f) =>
        {
            var h = ctx.Request.Headers;
            var entry = new FeedbackEntry
            {
                AppId = string.IsNullOrEmpty(h["X-GCOpenAI-AppId"]) ? "NOTSPECIFIED" : h["X-GCOpenAI-AppId"].ToString(),
                Score = f.Score,
                Comment = f.Comment,
                CustomContext = f.CustomContext,
                LastUserPrompt = f.LastUserPrompt,
                LastModelResponse = f.LastModelResponse,
                UserSessionId = h["X-GCOpenAI-SessionId"],
                UserObjectId = ctx.User.FindFirst("sub")?.Value,
                UserTenantId = h["X-GCOpenAI-Company"]
            };
            await Storage.Table("feedback").AddEntityAsync(entry);
            return Results.Json(new { entry.PartitionKey, entry.RowKey });
        });

        api.MapPost("/askmexcore_trackknowledgeusage", async (TrackUsage t) =>
        {
            var key = t.Method switch
            {
                "TrackBrownieGroupKnowledgeUsage" => $"brownie:{t.Botname}-group:{t.GroupName}:{t.KnowledgeRowKey}",
                "TrackBrownieGroupUsage" => $"brownie:{t.Botname}-group:{t.GroupName}",
                "TrackContentMeDocumentUsage" => $"contentme:{t.CubeName}:{t.DocId}",
                _ => null
            };
            if (key == null)
                return ErrorDetail.Bad($"Unknown tracking method {t.Method}");
            await TrackingLock.WaitAsync();
            try
            {
                var table = Storage.Table(Tracking);
                var row = await Storage.Row(Tracking, TrackingPartition, Uri.EscapeDataString(key))
                    ?? new TableEntity(TrackingPartition, Uri.EscapeDataString(key)) { ["Key"] = key, ["TotalUsage"] = 0 };
                row["TotalUsage"] = (row.GetInt32("TotalUsage") ?? 0) + 1;
                row["DateTime"] = DateTimeOffset.UtcNow.ToString("o");
                await table.UpsertEntityAsync(row, TableUpdateMode.Replace);
                return Results.Json(new { Key = key, TotalUsage = row["TotalUsage"] });
            }
            finally
            {
                TrackingLock.Release();
            }
        });
    }
}
