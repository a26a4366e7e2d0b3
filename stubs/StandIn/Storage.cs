// Stands in for the platform's storage account: Azurite, reached with its development key. Creates the
// containers and tables, sets public access and CORS, loads the seed data and hands out SAS tokens.
using Azure;
using Azure.Data.Tables;
using Azure.Data.Tables.Models;
using Azure.Data.Tables.Sas;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using FENMERIO.TorsaTec.Workspace;
using Microsoft.AspNetCore.StaticFiles;

/// <summary>
/// Holds one Blob and one Table service client, both built from the same connection string. Init
/// must run first, because every other member reads Blobs, Tables or Config, and these stay null
/// until then. PrepareAsync sets one CORS rule on each service for the configured origin, creates
/// the public and private containers, and creates every table in TableNames. SeedAsync creates no
/// containers, so it relies on PrepareAsync having run. ContainerSas and Workspace create a missing
/// container, whereas TableSasUrl only signs a URL.
/// </summary>
public static class Storage
{
    public static BlobServiceClient Blobs { get; private set; }
    public static TableServiceClient Tables { get; private set; }
    public static string BlobEndpoint => Blobs.Uri.ToString().TrimEnd('/');
    public static string DataFolder { get; set; }
    public static IConfiguration Config { get; private set; }
    public static TimeSpan Life => TimeSpan.FromMinutes(Config.GetValue("Storage:SasMinutes", 60));

    public static readonly string[] TableNames = { "browniebots", "browniebotinfo", "browniemembers", "workspaces", "knowledgetracking", "feedback" };

    public static void Init(IConfiguration config, string contentRoot)
    {
        Config = config;
        Blobs = new BlobServiceClient(config["Storage:ConnectionString"]);
        Tables = new TableServiceClient(config["Storage:ConnectionString"]);
        DataFolder = Path.GetFullPath(Path.Combine(contentRoot, config["Seed:DataFolder"]));
    }

    public static string ContainerUrl(string container) => $"{BlobEndpoint}/{container}";

    public static async Task<string> ContainerSas(string container, BlobContainerSasPermissions p, TimeSpan life)
    {
        var c = Blobs.GetBlobContainerClient(container);
        await c.CreateIfNotExistsAsync();
        return c.GenerateSasUri(p, DateTimeOffset.UtcNow.Add(life)).Query;
    }

    /// <summary>Full table URL with a SAS; with a partition the SAS reaches only that partition.</summary>
    public static string TableSasUrl(string table, TableSasPermissions p, TimeSpan life, string partition = null)
    {
        var sas = new TableSasBuilder(table, p, DateTimeOffset.UtcNow.Add(life));
        if (partition != null)
        {
            sas.PartitionKeyStart = partition;
            sas.PartitionKeyEnd = partition;
        }
        return Tables.GetTableClient(table).GenerateSasUri(sas).ToString();
    }

    /// <summary>A container as the clients' ContainerInfo: read, add, create, write, delete and list, with every blob name.</summary>
    public static async Task<ContainerInfo> Workspace(string container)
    {
        var expiresOn = DateTimeOffset.UtcNow.Add(Life);
        var sas = await ContainerSas(container, BlobContainerSasPermissions.All, Life);
        var files = new List<string>();
        await foreach (var b in Blobs.GetBlobContainerClient(container).GetBlobsAsync())
            files.Add(b.Name);
        return new ContainerInfo(container, ContainerUrl(container), sas, files, expiresOn);
    }

    /// <summary>A valid container name from free text: lower-case letters, digits and single hyphens.</summary>
    public static string SafeName(string prefix, string text)
    {
        var chars = (prefix + text).ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray();
        var name = System.Text.RegularExpressions.Regex.Replace(new string(chars), "-+", "-").Trim('-');
        return name.Length > 63 ? name[..63].TrimEnd('-') : name;
    }

    public static async Task PrepareAsync()
    {
        var origin = Config["WebApp:Origin"];
        const string methods = "GET,HEAD,PUT,POST,DELETE,MERGE,OPTIONS";
        const string headers = "x-ms-*,content-*,accept,dataserviceversion,maxdataserviceversion,prefer,if-match,if-none-match,range";
        const string exposed = "ETag,Content-Length,Content-Type,Date,x-ms-*";
        // Azurite refuses properties without the logging version, so the current ones are read and changed.
        BlobServiceProperties blobProps = await Blobs.GetPropertiesAsync();
        blobProps.Cors = new List<BlobCorsRule> { new() { AllowedOrigins = origin, AllowedMethods = methods, AllowedHeaders = headers, ExposedHeaders = exposed, MaxAgeInSeconds = 3600 } };
        await Blobs.SetPropertiesAsync(blobProps);
        TableServiceProperties tableProps = await Tables.GetPropertiesAsync();
        tableProps.Cors.Clear();
        tableProps.Cors.Add(new TableCorsRule(origin, methods, headers, exposed, 3600));
        await Tables.SetPropertiesAsync(tableProps);

        foreach (var name in new[] { Config["Storage:ConfigContainer"], Config["Storage:CmsContainer"] })
            await PublicContainer(name);
        foreach (var name in new[] { Config["Storage:SearchContainer"], Config["Storage:DocuMiningAdminContainer"], Config["Storage:DocuMiningContainer"] })
            await Blobs.GetBlobContainerClient(name).CreateIfNotExistsAsync();
        foreach (var t in TableNames)
            await Tables.CreateTableIfNotExistsAsync(t);
    }

    public static async Task PublicContainer(string name)
    {
        var c = Blobs.GetBlobContainerClient(name);
        await c.CreateIfNotExistsAsync(PublicAccessType.Blob);
        await c.SetAccessPolicyAsync(PublicAccessType.Blob);
    }

    /// <summary>
    /// Uploads data/config (replaced at every start), data/askmex-data-cms (only blobs that are missing, so
    /// edits made in the CMS stay) and data/cubes (into the search container as "scope/doc.json").
    /// </summary>
    public static async Task SeedAsync()
    {
        await UploadFolder(Path.Combine(DataFolder, "config"), Config["Storage:ConfigContainer"], true);
        await UploadFolder(Path.Combine(DataFolder, "askmex-data-cms"), Config["Storage:CmsContainer"], false);
        await UploadFolder(Path.Combine(DataFolder, "cubes"), Config["Storage:SearchContainer"], true);
    }

    static async Task UploadFolder(string folder, string container, bool overwrite)
    {
        if (!Directory.Exists(folder)) return;
        var c = Blobs.GetBlobContainerClient(container);
        var types = new FileExtensionContentTypeProvider();
        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            var blob = c.GetBlobClient(Path.GetRelativePath(folder, file).Replace('\\', '/'));
            if (!overwrite && await blob.ExistsAsync()) continue;
            types.TryGetContentType(file, out var type);
            await using var s = File.OpenRead(file);
            await blob.UploadAsync(s, new BlobUploadOptions { HttpHeaders = new BlobHttpHeaders { ContentType = type ?? "application/octet-stream" } });
        }
    }

    public static TableClient Table(string name) => Tables.GetTableClient(name);

    public static async Task<TableEntity> Row(string table, string pk, string rk)
    {
        var r = await Table(table).GetEntityIfExistsAsync<TableEntity>(pk, rk);
        return r.HasValue ? r.Value : null;
    }
}
