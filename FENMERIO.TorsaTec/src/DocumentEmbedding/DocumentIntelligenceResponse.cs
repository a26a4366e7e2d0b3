/*
 * Status of a document analysis job, read from JSON under the names given in the attributes.
 */
using Newtonsoft.Json;

namespace FENMERIO.TorsaTec.DocumentEmbedding;

public record DocumentIntelligenceResponse
{
    [JsonProperty("isCompeletedByCache")]
    public bool IsCompletedByCache {get;init;}
    [JsonProperty("isCompleted")]
    public bool IsCompleted { get; init; }
    [JsonProperty("jobId")]
    public string? JobId {get;init;}
}
