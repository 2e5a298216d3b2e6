/*
 * Per-domain record read by the BU aggregates; only HasReport is computed, and callers fill in
 * every other value.
 */
using System;

namespace JalleRio.Model
{
	public class DomainStatistics
	{
		public string Domain { get; set; }

		public bool Derogation { get; set; }

		public string Entity { get; set; }

		public bool Audited { get; set; }

		public int RiskLevel { get; set; }

		public int SafeTrusts { get; set; }

		public int NeutralTrusts { get; set; }

		public int UnsafeTrusts { get; set; }

		public int MigrationTrusts { get; set; }

		public bool ReportInTime { get; set; }

		public bool ReportInOneWeek { get; set; }

		public bool ReportInOneMonth { get; set; }

		public bool ReportInMoreThanOneMonth { get; set; }

		public DateTime LastReport { get; set; }

		/// <summary>
		/// A LastReport left at its default, DateTime.MinValue, means no report; the report tests
		/// in BUStatistics all rest on this value.
		/// </summary>
		public bool HasReport
		{
			get
			{
				return this.LastReport != DateTime.MinValue;
			}
		}
	}
}
