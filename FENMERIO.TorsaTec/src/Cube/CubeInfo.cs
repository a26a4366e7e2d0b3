/*
 * Holds one knowledge source's display settings and {name} URL templates, and uses them to expand
 * search hits. PopulateFullContent downloads a hit's JSON record from blob storage, fills
 * FullContentTemplate from it and stores both on the KnowledgeSource. GenerateLinkAndTitle then
 * builds the link and title, reading that stored record when full content is external, so the
 * download must come first. Placeholders are filled by plain text replacement, and one with no
 * matching value stays in the output as written.
 */
using Newtonsoft.Json;
using FENMERIO.TorsaTec.Documining;
using FENMERIO.TorsaTec.OpenAI.Types;
using FENMERIO.TorsaTec.VectorSearch;
using System.Text;
using System.Text.Json.Serialization;

namespace FENMERIO.TorsaTec.Cube;

public class CubeInfo
{
    public string? CoverImage    { get; set; }
    public bool   IsEnabled      { get; set; }
    public string Scope          { get; set; }
    public string Title          { get; set; }
    public string Description    { get; set; }
    public string Warning        { get; set; }
    public string Source         { get; set; }
    public bool   IsPreview      { get; set; } = true;
    /// <summary>
    /// Both Newtonsoft and System.Text.Json read and write this property under the name "items".
    /// </summary>
    [JsonProperty("items")]
    [JsonPropertyName("items")]
    public int    TotalItems     { get; set; }
    public string LinkTemplate { get; set; }
    public bool IsFullContentExternal { get; set; }
    public string? FullContentUrlTemplate { get; set; }
    public string? FullContentTemplate { get; set; }
    public string? LinkTitleTemplate { get; set; }
    public bool IsDocumining { get; set; }
    public DocuMiningDeploymentContainer? DocuminingContainer { get; set; }

    public string GetFullContentUrl(VectorSearchBlobContainer blobInfo, string documentReference)
    {
        // FullContentUrlTemplate must be set. The parts are joined with no separator: template
        // "docs/{documentReference}.json" with reference "A1" gives ContainerUrl + "docs/A1.json"
        // + SASToken.
        string blobFile = FullContentUrlTemplate.Replace("{documentReference}", documentReference);
        return blobInfo.ContainerUrl + blobFile + blobInfo.SASToken;
    }
    public async Task<KnowledgeSource> PopulateFullContent(VectorSearchBlobContainer blobInfo, KnowledgeSource knowledge)
    {
        string url = GetFullContentUrl(blobInfo, knowledge.SourceId);
        using var httpClient = new HttpClient();
        using var s = await httpClient.GetStreamAsync(url);
        using var sr = new StreamReader(s);
        using var jtr = new JsonTextReader(sr);
        // The JSON needs a top-level "Document" object; otherwise document is null and the loop
        // below throws.
        var document = (await Newtonsoft.Json.Linq.JObject.LoadAsync(jtr))["Document"] as Newtonsoft.Json.Linq.JObject;
        var fullContent = new StringBuilder(FullContentTemplate);
        foreach (var p in document.Properties())
        {
            // Properties are applied in turn, so an inserted value containing "{Other}" can be
            // replaced again by a later property; nested objects are inserted as their JSON text.
            fullContent.Replace("{" + p.Name + "}", p.Value.ToString());
            Console.WriteLine("{" + p.Name + "}");
            Console.WriteLine(fullContent.ToString());
        }
        knowledge.SourceDocument = document;
        knowledge.Knowledge = fullContent.ToString();
        return knowledge;
    }
    public (string Link, string LinkTitle) GenerateLinkAndTitle(KnowledgeSource knowledge)
    {
        if (knowledge == null)
        {
            return (null, null);


        }
        // IsDocumining is tested first, so it wins when IsFullContentExternal is also set.
        if (this.IsDocumining)
        {
            var extractInfo = DocuMiningDeploymentContainer.ExtractDocuminingReference(knowledge.SourceId);
            return (this.DocuminingContainer.GetFileUrl(extractInfo.workspaceKey, extractInfo.sourceFileName, extractInfo.page), extractInfo.sourceFileName);
        }
        else if ( IsFullContentExternal )
        {
            // SourceDocument is only present after PopulateFullContent has run for this hit.
            if (knowledge.SourceDocument == null)
            {
                return (null, null);
            }
            else
            {
                var link = new StringBuilder(LinkTemplate);
                var linkTitle = new StringBuilder(LinkTitleTemplate);
                foreach (var p in knowledge.SourceDocument.Properties())
                {
                    link.Replace("{" + p.Name + "}", p.Value.ToString());
                    linkTitle.Replace("{" + p.Name + "}", p.Value.ToString());
                }
                return (link.ToString(), linkTitle.ToString());
            }
        }
        else
        {
            if (knowledge.SourceScope == "TPX-ELL")
            {
                // try to decode url
                // if sourceId is a url then return it
                var url = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(knowledge.SourceId));
                try
                {
                    // Only an absolute URI parses and gives its host as title; other text is still
                    // returned as the link.
                    var urlRef = new Uri(url);
                    return (url,urlRef.DnsSafeHost);
                }
                catch (Exception ex)
                {
                return (url,"(eMOC)");
                }
            }
            else
            {
                // Empty segments are dropped: "doc42|Manual" gives reference "doc42" and title
                // "Manual", "doc42" alone is used for both, and a SourceId with no non-empty
                // segment throws.
                var sources = knowledge.SourceId.Split('|', StringSplitOptions.RemoveEmptyEntries);
                var linkTitle = sources.Length >= 2 ?  sources[1] : sources[0];
                return (this.LinkTemplate.Replace("{documentReference}", sources[0]), linkTitle);
            }
        }

    }
}
