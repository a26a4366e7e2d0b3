/*
 * Describes one mined document with its scope, page count and chunks. IsInitializing and CoverUrl
 * are excluded from both System.Text.Json and Newtonsoft serialization, so they exist only at
 * runtime.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FENMERIO.TorsaTec.Documining.Types
{
    public class DocuMiningDoc
    {
        public string FileName { get; set; }

        public string OriginalFileName => FileName;

        public string Title { get; set; }

        public string Description { get; set; }

        public string Scope { get; set; }

        public int TotalPages { get; set; }

        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public bool IsInitializing { get; set; }

        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public string CoverUrl { get; set; }

        public List<DocuMiningChunk> Chunks { get; set; } = new();
    }
}
