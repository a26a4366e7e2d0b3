/*
 * A titled collection of documents and notes that can pull in other collections through Imports;
 * each document carries its link, cover, excerpt, page count and vector index entries.
 */
namespace FENMERIO.TorsaTec.Cube;

public class AskMeCube
{
    public string Title { get; set; }
    public List<AskMeCube> Imports { get; set; } = new();
    public List<AskMeCubeDocument> Documents { get; set; } = new();
    public List<AskMeCubeDocument> Notes { get; set; } = new();
}

public class AskMeCubeDocument
{
    public string Url { get; set; }
    public string CoverBase64 { get; set; }
    public string CoverUrl { get; set; }
    public string Title { get; set; }
    public string Excerpt { get; set; }
    public int Pages { get; set; }
    public List<VectorIndex> Index { get; set; } = new();
}
