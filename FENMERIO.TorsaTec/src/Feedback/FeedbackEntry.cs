using System;
using System.Text.Json.Serialization;
using Azure;
using Azure.Data.Tables;

namespace FENMERIO.TorsaTec.Feedback
{
	public class FeedbackEntry : ITableEntity
	{
		// Use the format:
		// {AppId}-{Year}-{Month} 
		// for robust time-series;
		// We expect to have single digit feedback per day from individual experimental bots
		// Put the month in PartitionKey instead of RowKey to enable partition-key queries for faster time-series
		public string AppId { get; set; } = "NOTSPECIFIED";
		/// <summary>
		/// Derived on every read and any assigned value is discarded, so rows group by app and
		/// month. Example: AppId "bot" in March 2024 gives "bot-2024-03". Throws if Timestamp is
		/// null.
		/// </summary>
		public string PartitionKey
		{
			get => $"{AppId}-{Timestamp.Value.Year}-{Timestamp.Value.Month:00}";
			set { }
		}

		/// <summary>
		/// 1 is like, -1 is dislike, and 100 or more is a Likert answer offset by 100.
		/// </summary>
		public int Score { get; set; }

        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public bool IsLike => Score == 1;

        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public bool IsDislike => Score == -1;

		[JsonIgnore]
		[Newtonsoft.Json.JsonIgnore]
		public bool IsLikert => Score >= 100;

        /// <summary>
        /// Meaningful only when IsLikert; a stored 103 gives 3.
        /// </summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public int LikertScore => Score - 100;

        public string UserSessionId { get; set; }
		public string UserObjectId { get; set; }
		public string UserTenantId { get; set; }
		public string Comment { get; set; }

		/// <summary>
		/// New random key per entry, so repeated submissions never collide.
		/// </summary>
		public string RowKey { get; set; } = Guid.NewGuid().ToString();
		public DateTimeOffset? Timestamp { get; set; } = DateTimeOffset.UtcNow;
		/// <summary>
		/// ETag.All lets writes replace a row without matching its version.
		/// </summary>
		public ETag ETag { get; set; } = ETag.All;


		// The last user prompt leading to a user receiving a relevant answer
		public string LastUserPrompt { get; set; }

		// The relevant model response corresponding to the last user prompt leading to useful answer
		public string LastModelResponse { get; set; }

		public string CustomContext { get; set; }
	}

	public class FeedbackSubmission
	{
		public int Score { get; set; }

		// An optional comment from the user
		public string Comment { get; set; }

		public string CustomContext { get; set; }

		// The last user prompt leading to a user receiving a relevant answer (taken from a static variable)
		public string LastUserPrompt { get; set; } = FeedbackContext.LastUserPrompt;

		// The relevant model response corresponding to the last user prompt leading to useful answer (taken from a static variable)
		public string LastModelResponse { get; set; } = FeedbackContext.LastModelResponse;
    }
}
