/*
 * Plain data holder for one app entry: display text, vote totals, status flags, links, tags and a
 * sort order.
 */
namespace FENMERIO.VelvoLix.Core;

public class AskMeApps
{
    public string Title { get; set; }

    public double TotalVotes { get; set; }

    public double CumulativeScore { get; set; }

    /// <summary>
    /// Entries start disabled unless the loaded data sets this to false.
    /// </summary>
    public bool IsDisabled { get; set; } = true;

    public bool IsPreview { get; set; }

    public string Image { get; set; }

    public string Description { get; set; }

    public DateTime LastUpdated { get; set; }

    public string Version { get; set; }

    public string Link { get; set; }
    public string Owner { get; set; }
    public string Contact { get; set; }

    public string[] Tags { get; set; }

    public int Order { get; set; }
}
