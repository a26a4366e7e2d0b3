/*
 * String constants for message roles: three chat roles plus two special ones for error and log
 * entries.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace FENMERIO.TorsaTec.OpenAI
{
	public class ChatPromptRoles
	{
		public const string System = "system";
		public const string User = "user";
		public const string Assistant = "assistant";

		public const string Error = "special-error";
		public const string Log = "special-log";
    }
}
