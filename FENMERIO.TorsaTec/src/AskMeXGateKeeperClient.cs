/*
 * Calls the GateKeeper HTTP API with bearer-token requests and turns the JSON replies into
 * objects. Every call builds a fresh HttpClient through GetHttpClient from the settings on this
 * instance, usually Instance, so BaseAddress and AccessToken must be set before the first request.
 * Get and GetJToken read JSON from GET responses. PostJsonAsync sends a JSON body and maps status
 * codes to results or exceptions, and PostStreamingJsonlAsync yields one object per response line.
 * The workspace methods wrap these calls for fixed API paths, and Sentry records breadcrumbs and
 * failures along the way.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FENMERIO.TorsaTec.OpenAI.Types;
using FENMERIO.TorsaTec.Workspace;
using FENMERIO.TorsaTec.X;
using Sentry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace FENMERIO.TorsaTec
{
    internal class AskMeXCoreException : Exception
    {
        public int StatusCode { get; set; }
        public string? ResponseString { get; set; }
        public AskMeXCoreException(string message) : base(message) { }
    }

    public class AskMeXGateKeeperClient
    {
        public string BaseAddress { get; set; }
        public string AccessToken { get; set; }
        public string BlobStorageBaseAddress { get; set; }
        public string ConfigContainer { get; set; }
        public string ApplicationClientId { get; set; }
        public string BlobRegistryTableReadSAS { get; set; }
        public string ClientHost { get; set; }

        /// <summary>
        /// Process-wide shared client whose settings are plain properties, so whatever configures
        /// it must do so before any request is made.
        /// </summary>
        public static AskMeXGateKeeperClient Instance { get; set; } = new AskMeXGateKeeperClient();

        /// <summary>
        /// Returns a new client that the caller owns and must dispose. BaseAddress must be a valid
        /// absolute URI, or the Uri constructor throws before the token check runs. The timestamp
        /// header holds Unix seconds taken when the client is built, and it matches the request
        /// only because each call builds its own client.
        /// </summary>
        public HttpClient GetHttpClient(
            string appId, string sessionId)
        {
            HttpClient client = new HttpClient();
            client.BaseAddress = new Uri(this.BaseAddress);

            if (String.IsNullOrEmpty(AccessToken))
            {
                SentrySdk.CaptureMessage("Attempt to make request when AccessToken is Empty");
                // The client is disposed here because the caller never receives it when the token
                // is missing.
                client.Dispose();
                throw new ArgumentNullException("Access Token is Empty");
            }
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + AccessToken);
            client.DefaultRequestHeaders.Add("X-GCOpenAI-AppId", appId);
            client.DefaultRequestHeaders.Add("X-GCOpenAI-SessionId", sessionId);
            client.DefaultRequestHeaders.Add("X-GCOpenAI-RequestTimeStamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
            if (!string.IsNullOrEmpty(ClientHost))
            {
                client.DefaultRequestHeaders.Add("X-Referer-Host", ClientHost);
            }

            // The breadcrumb below logs 240 as a separate literal, so any change here must be made
            // there too.
            client.Timeout = TimeSpan.FromSeconds(
                240
            );

            SentrySdk.AddBreadcrumb(
                message: "Building HttpClient",
                data: Util.GetDict(new { appId, sessionId, timeout = 240 })
                );

            return client;
        }


        /// <summary>
        /// The response body must be a single JSON object, because JObject.LoadAsync throws on an
        /// array or a scalar, which is why ListWorkspaces uses GetJToken. GetStreamAsync throws on
        /// a non-success status, so no separate status check is needed.
        /// </summary>
        public async Task<JObject> Get(string pathAndQuery,
            string appId, string sessionId)
        {

            using HttpClient client = GetHttpClient(
                appId, sessionId
            );

            SentrySdk.AddBreadcrumb(
                message: "Http Get",
                data: Util.GetDict(new { appId, sessionId, uri = pathAndQuery })
                );

            var stream = await client.GetStreamAsync(pathAndQuery);
            using (StreamReader sr = new StreamReader(stream))
            using (JsonTextReader jr = new JsonTextReader(sr))
            {
                var result = await JObject.LoadAsync(jr);
                await stream.DisposeAsync();
                return result;
            }
        }

        /// <summary>
        /// Works like Get but accepts any JSON value at the top level, such as an array.
        /// </summary>
        public async Task<JToken> GetJToken(string pathAndQuery,
            string appId, string sessionId)
        {

            using HttpClient client = GetHttpClient(
                appId, sessionId
            );

            SentrySdk.AddBreadcrumb(
                message: "Http Get",
                data: Util.GetDict(new { appId, sessionId, uri = pathAndQuery })
                );

            var stream = await client.GetStreamAsync(pathAndQuery);
            using (StreamReader sr = new StreamReader(stream))
            using (JsonTextReader jr = new JsonTextReader(sr))
            {
                var result = await JToken.LoadAsync(jr);
                await stream.DisposeAsync();
                return result;
            }
        }

        /// <summary>
        /// Thrown for a 400 reply, and holds the server's error body parsed as ErrorDetail.
        /// </summary>
        public class GateKeeperException : Exception
        {
            public ErrorDetail ErrorDetail { get; private set; }

            public GateKeeperException(
                ErrorDetail detail
                ) {
                ErrorDetail = detail;
            }
        }

        public async Task<JObject> PostJsonAsync<T>(string url, T data, string appId, string sessionId)
        {

            using HttpClient client = GetHttpClient(
                appId, sessionId
            );
    
            string postContent = JsonConvert.SerializeObject(data);
            StringContent stringContent = new StringContent(
                postContent, default , "application/json");
            // Setting CharSet to empty removes the charset parameter, so the header is sent as
            // plain application/json.
            stringContent.Headers.ContentType.CharSet = "";


            SentrySdk.AddBreadcrumb(
                message: "Http POST",
                data: Util.GetDict(new { appId, sessionId, uri = url, postContent })
                );


            // Every exception from the send, the read or the status checks, including the
            // GateKeeperException thrown inside this block, is reported to Sentry once and then
            // rethrown unchanged.
            try
            {
                using var response = await client.PostAsync(url, stringContent);
                string responseString = await response.Content.ReadAsStringAsync();

                // 400 is tested before IsSuccessStatusCode so that its body can be parsed as
                // ErrorDetail. A 404, for example, skips this branch and becomes an
                // InvalidOperationException.
                if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    ErrorDetail errorDetail = JsonConvert.DeserializeObject<ErrorDetail>(responseString);
                    throw new GateKeeperException(errorDetail);
                }
                else if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException("Not Successful Status Code");
                }

                // 201 and 204 both return an empty JObject and ignore any body. A 201 that carries
                // content therefore still yields {}, and ToObject<ContainerInfo> in the workspace
                // methods then gives an object with default property values.
                if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                {
                    return new JObject();
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Created)
                {
                    return new JObject();
                }
                return JObject.Parse(responseString);
            }
            catch(Exception ex)
            {
                SentrySdk.CaptureException(ex);
                throw;
            }
        }

        /// <summary>
        /// Because this is an async iterator, the request is sent only when the caller begins
        /// enumerating. Failures are reported with CaptureMessage rather than CaptureException, and
        /// the exceptions then surface in the caller's loop.
        /// </summary>
        public async IAsyncEnumerable<JObject> PostStreamingJsonlAsync<T>(
                string url,
                T data,
                string appId, string sessionId
            )
        {

            // The client, request and response live until the enumeration ends, since the body is
            // read as the caller enumerates.
            using HttpClient client = GetHttpClient(
                appId, sessionId
            );

            string postContent = JsonConvert.SerializeObject(data);
            StringContent stringContent = new StringContent(
                postContent, default, "application/json");
            stringContent.Headers.ContentType.CharSet = "";


            SentrySdk.AddBreadcrumb(
                message: "Http POST (Streaming)",
                data: Util.GetDict(new { appId, sessionId, uri = url, postContent })
                );

            using HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, url);
            requestMessage.Content = stringContent;
            // Within this document, only this method runs the RequestInitialization hook, so
            // outside code can adjust the request, for example by adding headers, just before it
            // is sent.
            this.RequestInitialization(requestMessage);

            // Returns once the headers arrive, so the body is read line by line as it comes.
            using var response = await client.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead);
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                string responseString = await response.Content.ReadAsStringAsync();
                ErrorDetail errorDetail = JsonConvert.DeserializeObject<ErrorDetail>(responseString);
                SentrySdk.CaptureMessage("GateKeeper Error: " + errorDetail.Message);
                throw new GateKeeperException(errorDetail);
            }
            else if (!response.IsSuccessStatusCode)
            {
                SentrySdk.CaptureMessage("HTTP Request Failed: Not Successful Status Code");
                throw new InvalidOperationException("Not Successful Status Code");
            }
            // A 204 ends the sequence with no items instead of reading an empty body.
            if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                yield break;
            }

            var stream = await response.Content.ReadAsStreamAsync();
            using (StreamReader sr = new StreamReader(stream))
            {
                string? jsonString;
                // ReadLineAsync returns null at the end; EndOfStream would read synchronously.
                while ((jsonString = await sr.ReadLineAsync()) != null)
                {
                    // Each line must hold one complete JSON object. A blank line or an array line
                    // makes JObject.Parse throw, which ends the enumeration with that exception.
                    yield return JObject.Parse(jsonString);
                }
            }
        }

        /// <summary>
        /// The default hook does nothing. Because this is a public field, assigning it replaces any
        /// earlier hook rather than adding to it.
        /// </summary>
        public Action<HttpRequestMessage> RequestInitialization = (request) => { };

        public async Task<List<WorkspaceInfo>> ListWorkspaces(
            string appId, string sessionId)
        {
            var jObjects = await GetJToken("/api/AskMeGateKeeper_Workspaces_List",
                appId, sessionId);
            // The endpoint must return a JSON array, so an object or any other value is logged and
            // rejected before ToObject runs.
            if (jObjects.Type != JTokenType.Array)
            {
                SentrySdk.CaptureMessage("Unexpected Return Type from GateKeeper API");
                throw new InvalidOperationException("Unexpected Return type");
            }

            return jObjects.ToObject<List<WorkspaceInfo>>();
        }

        public async Task< ContainerInfo> AccessWorkspace(
            string appId, string sessionId,
            string workspaceName)
        {
            var jObject = await PostJsonAsync("/api/AskMeGateKeeper_Workspaces_Access",
                new { workspaceName },
                appId, sessionId);

            return jObject.ToObject<ContainerInfo>();
        }

        public async Task<ContainerInfo> CreateWorkspace(
            string appId, string sessionId, string workspaceName)
        {
            // appId is sent twice, once in the JSON body and once as the X-GCOpenAI-AppId header.
            var jObject = await PostJsonAsync("/api/AskMeGateKeeper_Workspaces_Create",
                new { appId, workspaceName },
                appId, sessionId);

            return jObject.ToObject<ContainerInfo>();
        }
    }
}
