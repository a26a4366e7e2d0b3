/*
 * Immutable record pairing a score with a vector index entry.
 */
using FENMERIO.TorsaTec.Cube;

namespace FENMERIO.VelvoLix.Core.Types;

public record VectorIndexWithScore(double Score, VectorIndex Index);
