/*
 * Each member is a plain string, so a block kind can be stored, compared or serialized as ordinary
 * text.
 */
namespace FENMERIO.TorsaTec.Documining
{
    public class ContentBlockKind
    {
        public const string Text = "Text";
        public const string Table = "Table";
        public const string Figure = "Figure";
        public const string TableOfContents = "TableOfContents";
        public const string Appendix = "Appendix";
    }
}
