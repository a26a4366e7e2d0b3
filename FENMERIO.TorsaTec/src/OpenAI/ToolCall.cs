/*
 * Maps one tool call from a chat reply with Newtonsoft.Json, holding the function's name and its
 * arguments as a raw JSON string.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace FENMERIO.TorsaTec.OpenAI
{
    public class ToolCall
	{
		[JsonProperty("function")]
		public FunctionDetails Function { get; set; }

		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("type")]
		public string Type { get; set; }

		public class FunctionDetails
		{
			private string _arguments;
			[JsonProperty("arguments")]
			public string Arguments
			{
				get => _arguments;
				// Setting Arguments also parses it, so ArgumentsDictionary stays in step: for
				// example, {"city":"Oslo"} gives city → Oslo. Null clears the dictionary, and
				// nested objects or arrays make the setter throw.
				set
				{
					_arguments = value;

					// Parse the JSON string and populate the ArgumentsDictionary.
					ArgumentsDictionary = value == null ? null : JsonConvert.DeserializeObject<Dictionary<string, string>>(value);
				}
			}

			[JsonIgnore]
			public Dictionary<string, string> ArgumentsDictionary { get; private set; }

			[JsonProperty("name")]
			public string Name { get; set; }
		}
	}
}
