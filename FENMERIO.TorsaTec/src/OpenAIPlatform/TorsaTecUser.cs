/*
 * Stores a user as an Azure table entity with department, display name and an optional DocuMining
 * workspace; the caller sets PartitionKey.
 */
using System;
using Azure;
using Azure.Data.Tables;

namespace FENMERIO.TorsaTec.OpenAIPlatform
{
    public class TorsaTecUser : ITableEntity
    {
		// Primary key and unique user identifier is MS Entra ObjectId
		public string UserObjectId => RowKey;

		public string PartitionKey { get; set; }
		public string RowKey { get; set; }
		public DateTimeOffset? Timestamp { get; set; }
		public ETag ETag { get; set; }

		public string Department { get; set; }
		public string DisplayName { get; set; }

		public string DocuMiningWorkspace { get; set; } = null;
	}
}
