/*
 * One finding: the points a domain, linked by DomainID, scored on one rule.
 */
namespace JalleRio
{
	public class ExportRulesAnalysisDataAnomaly
	{
		public string RiskID { get; set; }

        public int DomainID { get; set; }

		public int Points { get; set; }

		public string Rationale { get; set; }
	}
}
