/*
 * Extension helpers that download a blob's JSON with a plain HTTP GET on the blob's URI,
 * optionally gunzipping it first, and hash a MemoryStream. The GET sends no credentials beyond
 * what the URI itself carries, so it relies on the URI being readable as given. Each download
 * creates and disposes its own HttpClient.
 */
using Azure.Storage;
using Azure.Storage.Blobs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace FENMERIO.TorsaTec
{
    public static class StorageUtil
    {
        /// <summary>
        /// Parses the whole document into a JToken and then converts it to T. The compressed flag
        /// means a gzip stream, not a zip archive like the GCVector format.
        /// </summary>
        public static async Task<T> GetJson<T>(this BlobClient bc, bool compressed = false)
        {
            using var client = new HttpClient();
            var stream = await client.GetStreamAsync(bc.Uri);
            if (compressed)
            {
                using (var zip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress))
                using (var sr = new StreamReader(zip))
                using (var jsonTextReader = new JsonTextReader(sr))
                {
                    var j = await JToken.LoadAsync(jsonTextReader);
                    return j.ToObject<T>();
                }
            }
            else
            {
                using (var sr = new StreamReader(stream))
                using (var jsonTextReader = new JsonTextReader(sr))
                {
                    var j = await JToken.LoadAsync(jsonTextReader);
                    return j.ToObject<T>();
                }
            }
        }


        /// <summary>
        /// Same download path as GetJson, but the root must be a JSON object for JObject.LoadAsync
        /// to succeed.
        /// </summary>
        public static async Task<JObject> GetJObject(this BlobClient bc, bool compressed = false)
        {
            using var client = new HttpClient();
            var stream = await client.GetStreamAsync(bc.Uri);
            if (compressed)
            {
                using (var zip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress))
                using (var sr = new StreamReader(zip))
                using (var jsonTextReader = new JsonTextReader(sr))
                {
                    return await JObject.LoadAsync(jsonTextReader);
                }
            }
            else
            {
                using (var sr = new StreamReader(stream))
                using (var jsonTextReader = new JsonTextReader(sr))
                {
                    return await JObject.LoadAsync(jsonTextReader);
                }
            }
        }

        /// <summary>
        /// Hashes from the stream's current position to its end and leaves the stream at its end. A
        /// stream just returned by GCVector.Write needs Position reset first. The result is 40
        /// lowercase hex characters.
        /// </summary>
        public static string CalculateHash(this MemoryStream stream)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                var hash = sha1.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
