/*
 * Immutable record pairing a workspace name with its level value.
 */
namespace FENMERIO.TorsaTec.Workspace
{
    public record WorkspaceInfo(
      string name, string level);
}
