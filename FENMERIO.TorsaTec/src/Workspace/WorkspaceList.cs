/*
 * Immutable record holding a workspace name and level, like WorkspaceInfo.
 */
namespace FENMERIO.TorsaTec.Workspace
{
    public record WorkspaceList(
         string name, string level);
}
