using FENMERIO.TorsaTec.VectorSearch;

namespace FENMERIO.TorsaTec.Cube;

/// <summary>
/// A stored vector index entry of a cube document: the vector search's own document record.
/// </summary>
public class VectorIndex : VectorIndexDocument
{
}
