/*
 * Describes the JSON result of a document analysis as immutable C# records that Newtonsoft.Json
 * fills when deserializing. The outer record holds the status and timestamps, plus one
 * AnalyzeResult with the full text and the pages, tables, paragraphs, sections and figures found
 * in it. Those parts point back into the text through Span offsets and give their page position
 * through BoundingRegion. Nothing here computes anything, so a mismatch between a JsonProperty
 * name and the incoming JSON leaves that member at its default value rather than raising an error.
 */
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace FENMERIO.TorsaTec.DocumentEmbedding;

#region Schema
public record DocumentIntelligenceAnalysis
{
    /// <summary>
    /// Status and the timestamps use init-only setters, which Newtonsoft.Json assigns through
    /// reflection after it builds the object.
    /// </summary>
    [JsonProperty("status")] public string Status { get; init; }

    [JsonProperty("createdDateTime")]
    public DateTime CreatedDateTime { get; init; }

    [JsonProperty("lastUpdatedDateTime")]
    public DateTime LastUpdatedDateTime { get; init; }

    /// <summary>
    /// The C# name Result differs from the JSON key, so the JsonProperty attribute alone ties the
    /// two together.
    /// </summary>
    [JsonProperty("analyzeResult")]
    public DocumentIntelligenceAnalysis.AnalyzeResult Result { get; init; }

    /// <summary>
    /// The property: target puts each JsonProperty on the generated property rather than on the
    /// constructor parameter. Newtonsoft.Json fills positional records through their constructor,
    /// matching JSON keys to parameter names.
    /// </summary>
    public record AnalyzeResult(
        [property: JsonProperty("apiVersion")] string ApiVersion,
        [property: JsonProperty("modelId")] string ModelId,
        [property: JsonProperty("stringIndexType")]
        string StringIndexType,
        [property: JsonProperty("content")] string Content,
        [property: JsonProperty("pages")] ReadOnlyCollection<Page> Pages,
        [property: JsonProperty("tables")] ReadOnlyCollection<Table> Tables,
        [property: JsonProperty("paragraphs")] ReadOnlyCollection<Paragraph> Paragraphs,
        [property: JsonProperty("styles")] ReadOnlyCollection<object> Styles,
        [property: JsonProperty("contentFormat")]
        string ContentFormat,
        [property: JsonProperty("sections")] ReadOnlyCollection<Section> Sections,
        [property: JsonProperty("figures")] ReadOnlyCollection<Figure> Figures
    );

    /// <summary>
    /// Polygon is a flat array of numbers and is read as given, without checks on its length.
    /// </summary>
    public record BoundingRegion(
        [property: JsonProperty("pageNumber")] int PageNumber,
        [property: JsonProperty("polygon")] double[] Polygon
    );

    /// <summary>
    /// Kind is nullable, so a cell without that key deserializes with Kind set to null.
    /// </summary>
    public record Cell(
        [property: JsonProperty("rowIndex")] int RowIndex,
        [property: JsonProperty("columnIndex")]
        int ColumnIndex,
        [property: JsonProperty("content")] string Content,
        [property: JsonProperty("boundingRegions")]
        ReadOnlyCollection<BoundingRegion> BoundingRegions,
        [property: JsonProperty("spans")] ReadOnlyCollection<Span> Spans,
        [property: JsonProperty("elements")] string[] Elements,
        [property: JsonProperty("kind")] string? Kind
    );

    public record Figure(
        [property: JsonProperty("id")] string Id,
        [property: JsonProperty("boundingRegions")]
        ReadOnlyCollection<BoundingRegion> BoundingRegions,
        [property: JsonProperty("spans")] ReadOnlyCollection<Span> Spans,
        [property: JsonProperty("elements")] string[] Elements
    );

    public record Line(
        [property: JsonProperty("content")] string Content,
        [property: JsonProperty("polygon")] double[] Polygon,
        [property: JsonProperty("spans")] ReadOnlyCollection<Span> Spans
    );

    /// <summary>
    /// Unit is nullable because the key may be absent from a page.
    /// </summary>
    public record Page(
        [property: JsonProperty("pageNumber")] int PageNumber,
        [property: JsonProperty("angle")] double Angle,
        [property: JsonProperty("width")] double Width,
        [property: JsonProperty("height")] double Height,
        [property: JsonProperty("unit")] string? Unit,
        [property: JsonProperty("words")] ReadOnlyCollection<Word> Words,
        [property: JsonProperty("lines")] ReadOnlyCollection<Line> Lines,
        [property: JsonProperty("spans")] ReadOnlyCollection<Span> Spans
    );

    public record Paragraph(
        [property: JsonProperty("spans")] ReadOnlyCollection<Span> Spans,
        [property: JsonProperty("boundingRegions")]
        ReadOnlyCollection<BoundingRegion> BoundingRegions,
        [property: JsonProperty("role")] string Role,
        [property: JsonProperty("content")] string Content
    );

    public record Section(
        [property: JsonProperty("spans")] ReadOnlyCollection<Span> Spans,
        [property: JsonProperty("elements")] string[] Elements
    );

    /// <summary>
    /// Offset and Length locate a run of text within a string. For example, Offset 10 and Length 5
    /// cover positions 10 through 14.
    /// </summary>
    public record Span(
        [property: JsonProperty("offset")] int Offset,
        [property: JsonProperty("length")] int Length
    );

    /// <summary>
    /// RowCount and ColumnCount are stored as received and are not checked against the RowIndex and
    /// ColumnIndex values in Cells.
    /// </summary>
    public record Table(
        [property: JsonProperty("rowCount")] int RowCount,
        [property: JsonProperty("columnCount")]
        int ColumnCount,
        [property: JsonProperty("cells")] ReadOnlyCollection<Cell> Cells,
        [property: JsonProperty("boundingRegions")]
        ReadOnlyCollection<BoundingRegion> BoundingRegions,
        [property: JsonProperty("spans")] ReadOnlyCollection<Span> Spans
    );

    /// <summary>
    /// Unlike the other parts, a word carries a single Span rather than a collection of them.
    /// </summary>
    public record Word(
        [property: JsonProperty("content")] string Content,
        [property: JsonProperty("polygon")] double[] Polygon,
        [property: JsonProperty("confidence")] double Confidence,
        [property: JsonProperty("span")] Span Span
    );
}

#endregion
