/*
 * Holds sampling settings for a completion request under snake_case JSON names; the optional
 * values are nullable and the token limit defaults to 1000.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace FENMERIO.TorsaTec
{
    /// <summary>
    /// Carries attributes for both System.Text.Json and Newtonsoft, so either serializer produces
    /// the same wire names.
    /// </summary>
    public class OpenAIHyperParameter
    {
        public OpenAIHyperParameter()
        {

        }
        /// <summary>
        /// Sets only the token limit and, optionally, temperature; top_p and both penalties stay
        /// null.
        /// </summary>
        public OpenAIHyperParameter(int maxTokens, double? temperature = null)
        {
            this.MaxTokens = maxTokens;
            this.Temperature = temperature;
        }
        [JsonPropertyName("temperature"), JsonProperty("temperature")]
        public double? Temperature { get; set; } = null;
        [JsonPropertyName("top_p"), JsonProperty("top_p")]
        public double? TopP { get; set; } = null;
        [JsonPropertyName("presence_penalty"), JsonProperty("presence_penalty")]
        public double? PresencePenalty { get; set; } = null;
        [JsonPropertyName("frequency_penalty"), JsonProperty("frequency_penalty")]
        public double? FrequencyPenalty { get; set; } = null;
        /// <summary>
        /// Not nullable, so it always has a value; the parameterless constructor leaves it at 1000.
        /// </summary>
        [JsonPropertyName("max_tokens"), JsonProperty("max_tokens")]
        public int MaxTokens { get; set; } = 1000;
    }
}
