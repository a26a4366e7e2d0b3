/*
 * Abstract base that holds the fields shared by log records: user and session identifiers, app id,
 * company, model name, token counts, duration and client timestamp. It has no behaviour of its
 * own.
 */
using System;

namespace FENMERIO.TorsaTec.X
{
    public abstract class GCOpenAILogBase
    {
        public string? UserObjectId { get; set; }
        public string? UserTenantId { get; set; }
        public string? UserSessionId { get; set; }
        public string? UserQuestionId { get; set; }
        public string? UserEmail { get; set; }
        public string? UserIndicator { get; set; }
        public string? GCAppId { get; set; }

        public string? CompanyName { get; set; }

        public string? Model { get; set; }

        public int TokenUsedForCompletion { get; set; }
        public int TokenUsedForPrompt { get; set; }
        /// <summary>
        /// The total is set on its own, and nothing here keeps it equal to prompt plus completion.
        /// </summary>
        public int TokenUsedTotal { get; set; }
        public int TimeTakenMilliseconds { get; set; }

        public DateTimeOffset? ClientTimeStamp { get; set; }
    }
}
