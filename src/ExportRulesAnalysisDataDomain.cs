/*
 * One domain row of the exported sheet, with its scores and report date.
 */
using System;
using PingCastle.Data;
using PingCastle.Healthcheck;

namespace JalleRio
{
	public class ExportRulesAnalysisDataDomain
	{
		public int ID { get; set; }

		public string Name { get; set; }

		public string SID { get; set; }

		/// <summary>
		/// When false, the note omits scores and the row's empty cells get the no-data style.
		/// </summary>
		public bool HasData { get; set; }

		public int? GlobalScore { get; set; }

		public int? StaleObjectsScore { get; set; }

		public int? PrivilegiedGroupScore { get; set; }

		public int? TrustScore { get; set; }

		public int? AnomalyScore { get; set; }

		public DateTime? Generation { get; set; }
	}
}
