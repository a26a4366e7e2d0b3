/*
 * Turns any object into a string dictionary through its JSON form. String values keep their raw
 * text and other values become their JSON text; GenAI.Classify uses this for Sentry breadcrumb
 * data.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Buffers;
using System.Collections.Generic;

namespace FENMERIO.TorsaTec
{
    internal static class Util
    {
        internal static IDictionary<string, string> GetDict(this object input)
        {
            var j = JObject.FromObject(input);
            var d = new Dictionary<string, string>();
            foreach (var p in j.Properties())
            {
                d[p.Name] = p.Value.ToString();
            }
            return d;
        }
    }
}
