/*
 * Holds a name and a description as two plain, settable string properties.
 */
namespace FENMERIO.VelvoLix.Pages.Apps.Types.Brownie
{
    public class BrownieBotListItem
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
