/*
 * Gemini generation settings, defaulting to temperature 0.5, one candidate and 2000 output tokens.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FENMERIO.TorsaTec.VertexAI.Types
{
	public class GeminiHyperParameter {

        public double? topP {get;set;}
        public double? topK {get;set;}
        public List<string> stopSequences {get;set;}
		public double? temperature {get;set;} = 0.5;
		public int? candidateCount {get;set;} = 1;
		public int maxOutputTokens {get;set;} = 2000;

		public GeminiHyperParameter() { }

		/// <summary>
		/// Rejects presence and frequency penalties by throwing, then copies temperature, topP and
		/// MaxTokens over the defaults; a null Temperature replaces 0.5 with null.
		/// </summary>
		public GeminiHyperParameter(OpenAIHyperParameter toConvert)
        {
			if (toConvert.PresencePenalty.HasValue)
			{
				throw new System.InvalidOperationException("PresencePenalty is not supported");
			}
			if (toConvert.FrequencyPenalty.HasValue)
			{
				throw new System.InvalidOperationException("FrequencyPenalty is not supported");
			}
			temperature = toConvert.Temperature;
			topP = toConvert.TopP;
			maxOutputTokens = toConvert.MaxTokens;
		}
    }
}
