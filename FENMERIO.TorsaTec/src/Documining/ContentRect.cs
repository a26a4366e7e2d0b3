/*
 * Holds a rectangle as one corner point plus a size, all floats; no unit is fixed here.
 */
namespace FENMERIO.TorsaTec.Documining
{
    public class ContentRect
    {
        // position of left-top corner
        public float Left { get; set; }
        public float Top { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }
    }
}
