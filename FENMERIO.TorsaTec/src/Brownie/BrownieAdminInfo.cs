using FENMERIO.TorsaTec.Workspace;

namespace FENMERIO.TorsaTec.Brownie
{
    /// <summary>
    /// What the gateway tells a bot's admin page: the user's role, the table SAS URL and the
    /// bot's workspace.
    /// </summary>
    public class BrownieAdminInfo
    {
        /// <summary>
        /// "owner" or "member".
        /// </summary>
        public string UserRole { get; set; }
        public string SasUrl { get; set; }
        public ContainerInfo Workspace { get; set; }
        public bool IsPublicBot { get; set; }
    }
}
