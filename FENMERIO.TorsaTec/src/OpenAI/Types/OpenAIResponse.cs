/*
 * These empty subclasses make the completion response and its error detail available under names
 * in this namespace.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace FENMERIO.TorsaTec.OpenAI.Types
{
	public class OpenAIResponse : CompletionResponse
	{

	}

	public class ErrorDetail : CompletionResponse.ErrorDetail
	{

	}
}
