/*
 * Builds blob URLs under a container root; EnsuresInitialized probes the app list once and, if
 * that fails, drops the private-link host part from the root.
 */
namespace FENMERIO.VelvoLix.Core;

public class Configuration
{
    private bool _Initialized = false;

    public static readonly Configuration Default = new Configuration();
    public string Container { get; set; }

    public string AppList => $"{Container}/torsatec-applist.json";

    public string HRAdvisorData => $"{Container}/torsatec-hradvisor.json.gz";

    public string GLVector => $"{Container}/torsatec_gl_3small_vector_rev5.gz";

    public string CubeList=> $"{Container}/cubelist.json";

    public string Read4me => $"{Container}/read4metemplate.json";

    public async Task EnsuresInitialized()
    {
        if (_Initialized) return;

        using var http = new HttpClient();
        // Two seconds keeps the probe brief when the private endpoint is unreachable.
        http.Timeout = TimeSpan.FromSeconds(2);

        try
        {
            using var appListItem = await http.GetAsync($"{Container}/torsatec-applist.json");

            if (!appListItem.IsSuccessStatusCode)
                Container = Container.Replace(".privatelink.", ".");
        }
        catch (Exception)
        {
            // Timeouts and network errors fall back the same way as a failed status code.
            Container = Container.Replace(".privatelink.", ".");
        }

        _Initialized = true;
    }
}
