using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Authorization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FENMERIO.TorsaTec.BlazorCore
{
    /// <summary>
    /// Helpers for the web app's pages.
    /// </summary>
    public static class Util
    {
        static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Downloads and parses a JSON file; with compressed true the body is GZip data.
        /// </summary>
        public static async Task<T> GetJsonFromUrl<T>(string url, bool compressed = false)
        {
            // The whole body is read first: the browser's response stream cannot be read synchronously.
            Stream stream = new MemoryStream(await _httpClient.GetByteArrayAsync(url));
            using var body = compressed ? new GZipStream(stream, CompressionMode.Decompress) : stream;
            using var reader = new StreamReader(body);
            using var jsonReader = new JsonTextReader(reader);
            return JsonSerializer.CreateDefault().Deserialize<T>(jsonReader);
        }

        public static async Task<JObject> GetJObjectFromUrl(string url)
        {
            return JObject.Parse(await _httpClient.GetStringAsync(url));
        }

        /// <summary>
        /// Facts about the user's browser (local time, time zone, language) for a system prompt.
        /// </summary>
        public static Task<string> GetUserWebContext()
        {
            var now = DateTimeOffset.Now;
            var sb = new StringBuilder();
            sb.AppendLine("Current date and time: " + now.ToString("dddd d MMMM yyyy HH:mm 'UTC'zzz", CultureInfo.InvariantCulture));
            sb.AppendLine("Time zone: " + TimeZoneInfo.Local.Id);
            sb.AppendLine("Language: " + CultureInfo.CurrentUICulture.Name);
            return Task.FromResult(sb.ToString());
        }

        public static async Task<bool> IsInRole(AuthenticationStateProvider authenticationStateProvider, string role)
        {
            var state = await authenticationStateProvider.GetAuthenticationStateAsync();
            return state.User?.IsInRole(role) == true;
        }

        /// <summary>
        /// Top-level members of the object as strings, e.g. for Sentry breadcrumb data; a value
        /// tuple gives Item1, Item2, ...
        /// </summary>
        public static IDictionary<string, string> GetDict(object input)
        {
            var d = new Dictionary<string, string>();
            foreach (var p in JObject.FromObject(input).Properties())
            {
                d[p.Name] = p.Value.ToString();
            }
            return d;
        }
    }
}
