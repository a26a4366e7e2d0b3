using System.Collections.Generic;

using Newtonsoft.Json;

using FENMERIO.TorsaTec.Core;
using FENMERIO.TorsaTec.OpenAI.Types;

namespace FENMERIO.VelvoLix.Core;

// space - A logica grouping of different cubes
// example would be an entrie portal that have many different group of knowledge

public class AskMeXSpace
{
    /// <summary>
    /// Pairs Id, Title and Updated for listing sessions; no field is filled or checked by this
    /// type.
    /// </summary>
    public string SpaceId { get; set; } // Browser instance will uses this to do the requry instead of directly access cosmosDb
    public string OwnerUserObjectId { get; set; }
    public List<string> MemberEmails { get; set; } = new List<string>(); // This is the member email that invited by space owner, used later for second round session validation
    /// <summary>
    /// Only the chosen entries of the cube catalogue belong here; more cubes mean larger prompts,
    /// so keep this to one where possible.
    /// </summary>
    public List<AskMeXCubeItem> AvailableCubes { get; set; } = new List<AskMeXCubeItem>(); // Fixed in time when the space where created, Number of cubes in this list will determine the size of GPT prompts and result. generally try to limited to only 1 cube.
    public List<AskMeXDocument> AvailableDocuments { get; set; } = new List<AskMeXDocument>();
    public List<AskMeXSpaceSessionInfo> AvailableSessions { get; set; } = new List<AskMeXSpaceSessionInfo>();
}

public class AskMeXCubeItem
{
    [JsonProperty("scope")]
    public string Scope { get; init; }

    [JsonProperty("title")]
    public string Title { get; init; }

    [JsonProperty("description")]
    public string Description { get; init; }

    [JsonProperty("warning")]
    public string Warning { get; init; }

    [JsonProperty("source")]
    public string Source { get; init; }

    [JsonProperty("items")]
    public int TotalItems { get; init; }

    [JsonProperty("linkTemplate")]
    public string LinkTemplate { get; init; }

    [JsonProperty("isEnabled")]
    public bool IsEnabled { get; init; }

    [JsonProperty("isPreview")]
    public bool IsPreview { get; init; }

    [JsonProperty("coverImage")]
    public string CoverImage { get; init; }

    // This item will provide a list of items that space owner can choose.

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsChosen { get; set; }   // Used in Edit Space mode.
}

public class AskMeXDocument
{
    public string BlobName { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }

    // document is a container of this information
    // GPT will also added some metadata to make linkable context. that why it needed here.
    public List<AskMeXDocumentSection> Sections { get; set; } = new List<AskMeXDocumentSection>();
}

public class AskMeXDocumentSection
{
    public int FromPage { get; set; }
    public int ToPage { get; set; }

    /// <summary>
    /// Holds the serialized vector for this page range, which is why each section keeps its own
    /// page bounds.
    /// </summary>
    public EmbeddingsChunk Embeddings { get; set; }
    // EmbeddingsChunk holds GPT seialized SKVector.
    // This will not really used in client side,
}

public class AskMeXSpaceSession
{
    // An id that we used an diretor key in CosmsDb space items
    // This will be logical connection id of this chat session that will go back to Function and Open AI
    // to help create a chain of Open AI Chat history.

    public string SessionId { get; set; } = Guid.NewGuid().ToString();

    public string SessionTitle { get; set; } = "(Untitled)";

    public DateTimeOffset SessionStart { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// Copies only the id, title and start time, leaving the prompts behind, so the result can be
    /// listed in AvailableSessions cheaply.
    /// </summary>
    public AskMeXSpaceSessionInfo GetSessonInfo()
    {
        return new AskMeXSpaceSessionInfo()
        {
            SessionId = this.SessionId,
            SessionTitle = this.SessionTitle,
            SessionStart = this.SessionStart
        };
    }

    public List<OpenAIChatMessage> ChatPrompts { get; init; } = new List<OpenAIChatMessage>();

    /// <summary>
    /// Private setter means callers can change this message's content but not swap in another
    /// message; every new session starts with the same system text.
    /// </summary>
    public OpenAIChatMessage SystemPrompt { get; private set; } = new OpenAIChatMessage()
    {
        Content = "You are helpful assistant.",
        Role = "system"
    };

    /// <summary>
    /// Newtonsoft skips this in-progress message so a half-typed question is never stored with the
    /// session history.
    /// </summary>
    [JsonIgnore]
    public OpenAIChatMessage NewUserMessage { get; set; } = new OpenAIChatMessage()
    {
        Role = "user"
    };
}

public record AskMeXSpaceSessionInfo
{
    /// <summary>
    /// Each instance made without an id gets a fresh one, so two default-built infos never compare
    /// equal as records.
    /// </summary>
    public string SessionId { get; init; } = Guid.NewGuid().ToString();
    public string SessionTitle { get; init; } = "(Untitled)";
    public DateTimeOffset SessionStart { get; init; } = DateTimeOffset.Now;
}
