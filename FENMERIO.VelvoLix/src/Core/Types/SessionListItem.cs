/*
 * Holds a session's id, last update time and title for listing.
 */
namespace FENMERIO.VelvoLix.Core.Types;

public class SessionListItem
{
    public string Id { get; set; }
    public DateTime Updated { get; set; }
    public string Title { get; set; }
}
