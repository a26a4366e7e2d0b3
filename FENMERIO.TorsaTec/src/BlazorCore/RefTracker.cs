using System.Collections.Generic;

namespace FENMERIO.TorsaTec.BlazorCore
{
    /// <summary>
    /// Collects component instances that register themselves, e.g. one per rendered message, so
    /// the page can reach the latest one.
    /// </summary>
    public class RefTracker<T>
    {
        public List<T> Refs { get; } = new List<T>();
    }
}
