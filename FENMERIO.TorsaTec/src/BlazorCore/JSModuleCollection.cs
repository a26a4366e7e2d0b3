using System.Collections.Generic;
using Microsoft.JSInterop;

namespace FENMERIO.TorsaTec.BlazorCore
{
    /// <summary>
    /// Path of an ES module to its imported reference. A path added with a null reference is
    /// queued; BaseBlazorPage imports it after OnPageLoading and before OnPageLoaded.
    /// </summary>
    public class JSModuleCollection : Dictionary<string, IJSObjectReference>
    {
        public void Add(string path)
        {
            Add(path, null);
        }
    }
}
