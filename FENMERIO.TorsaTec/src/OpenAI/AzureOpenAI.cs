/*
 * Sends completion, chat and embedding requests to an Azure OpenAI resource over HTTP and
 * deserializes the JSON replies. Each public call builds a relative URL through an overridable
 * hook and creates a fresh HttpClient. That client takes its base address from ResourceId and an
 * api-key header from APIKey. The call then posts a JSON body and reads the reply with
 * System.Text.Json. ResourceId and APIKey must be set before any call, and APIVersion is appended
 * to every URL as its api-version value.
 */
using Sentry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using FENMERIO.TorsaTec.OpenAI.Types;

namespace FENMERIO.TorsaTec.OpenAI
{
	public class AzureOpenAI
	{
		public string APIKey { get; set; }
		public string ResourceId { get; set; }
		public string APIVersion { get; set; }

		public AzureOpenAI()
		{

		}

		/// <summary>
		/// The path is relative to the base address from OnResolveBaseAddress; a null APIVersion
		/// interpolates as an empty api-version value.
		/// </summary>
		protected virtual string OnResolveCompletionsUrl(string deploymentId)
		{
			return $"openai/deployments/{deploymentId}/completions?api-version={APIVersion}";
		}
		protected virtual string OnResolveChatUrl(string deploymentId)
		{
			return $"openai/deployments/{deploymentId}/chat/completions?api-version={APIVersion}";
		}
		protected virtual string OnResolveEmbeddingsUrl(string deploymentId)
		{
			return $"openai/deployments/{deploymentId}/chat/embeddings?api-version={APIVersion}";
		}
		protected virtual string OnResolveBaseAddress()
		{
			return $"https://{ResourceId}.openai.azure.com/";
		}

		/// <summary>
		/// The base address is set before the key check, so a missing or empty APIKey throws
		/// InvalidOperationException from inside GetHttpClient. deploymentId is handed to
		/// overrides; this base version does not use it.
		/// </summary>
		protected virtual void OnInitializeHttpClient(HttpClient client, string deploymentId)
		{
			client.BaseAddress = new Uri(OnResolveBaseAddress());
			if (string.IsNullOrEmpty(APIKey))
			{
				throw new InvalidOperationException("Missing APIKey");
			}
			client.DefaultRequestHeaders.Add("api-key", APIKey);
		}

		/// <summary>
		/// The body carries only prompt and max_tokens; the URL and its api-version both come from
		/// OnResolveCompletionsUrl and APIVersion.
		/// </summary>
		public async Task<CompletionResponse> SendCompletions(string prompt, string deploymentId, string apiVersion = "2023-03-15-preview", int maxResponseLength = 100)
		{
			var url = OnResolveCompletionsUrl(deploymentId);

			using var client = GetHttpClient(deploymentId);
			using var response = await client.PostAsJsonAsync(url, new { prompt = prompt, max_tokens = maxResponseLength });
			// A 400 reply is not thrown; its body is deserialized like a success, so the caller
			// receives the error object in the response. Every other non-success status throws.
			if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.BadRequest)
			{
				throw new InvalidOperationException("Non Successful Status Code");
			}
			return System.Text.Json.JsonSerializer.Deserialize<CompletionResponse>(await response.Content.ReadAsStreamAsync());
		}

		/// <summary>
		/// Only messages not flagged IsExcludedFromContext are sent, each wrapped in
		/// OpenAIChatMessageForAPI.
		/// </summary>
		public async Task<CompletionResponse> SendChat(string deploymentId, string model, List<OpenAIChatMessage> messages, int maxResponseLength = 100, double temperature = 1)
		{
			var url = OnResolveChatUrl(deploymentId);
			using var client = GetHttpClient(deploymentId);
			using var response = await client.PostAsJsonAsync(url, new OpenAIRequest
			{
				Model = model,
				Temperature = temperature,
				Messages = messages.Where(m => !m.IsExcludedFromContext).Select(m => new OpenAIChatMessageForAPI(m)).ToList(),
				MaxTokens = maxResponseLength
			});
			if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.BadRequest)
			{
				throw new InvalidOperationException("Non Successful Status Code");
			}
			return System.Text.Json.JsonSerializer.Deserialize<CompletionResponse>(await response.Content.ReadAsStreamAsync());
		}


		public async Task<OpenAIEmbeddingResponse> GetEmbeddings(string deploymentId, string text)
		{
			var url = OnResolveEmbeddingsUrl(deploymentId);

			using var client = GetHttpClient(deploymentId);
			using var response = await client.PostAsJsonAsync(url, new { input = text });
			if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.BadRequest)
			{
				throw new InvalidOperationException("Non Successful Status Code");
			}
			return System.Text.Json.JsonSerializer.Deserialize<OpenAIEmbeddingResponse>(await response.Content.ReadAsStreamAsync());
		}


		/// <summary>
		/// Passes an empty deploymentId to the init hook, while the overload below passes the real
		/// one. Each call returns a new client that the caller must dispose.
		/// </summary>
		protected HttpClient GetHttpClient()
		{
			var httpClient = new HttpClient();
			OnInitializeHttpClient(httpClient, string.Empty);
			return httpClient;
		}

		protected HttpClient GetHttpClient(string deploymentId)
		{
			var httpClient = new HttpClient();
			OnInitializeHttpClient(httpClient, deploymentId);
			return httpClient;
		}
	}
}
