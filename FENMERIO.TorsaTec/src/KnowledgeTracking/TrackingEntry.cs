/*
 * Holds a usage counter for a key, with the date kept as a string.
 */
using System;

namespace FENMERIO.TorsaTec.KnowledgeTracking
{
	public class TrackingEntry
	{
		public string Key { get; set; }
		public string DateTime { get; set; }
		public int TotalUsage { get; set; } = 0;
	}
}
