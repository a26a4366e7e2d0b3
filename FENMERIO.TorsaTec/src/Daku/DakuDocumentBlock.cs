/*
 * Holds one page's extracted text with its page number and position.
 */
namespace FENMERIO.TorsaTec.Daku;

public class DakuDocumentBlock
{
    public int Page { get; set; }
    public string BlockText { get; set; }
    public double PageLeft { get; set; }
    public double PageTop { get; set; }
}
