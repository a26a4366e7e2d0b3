/*
 * Carries the file name and workspace name for a publish request.
 */
namespace FENMERIO.TorsaTec.Workspace
{
    public class PublishFileRequest
    {
        public string FileName { get; set; }
        public string WorkspaceName { get; set; }
    }
}
