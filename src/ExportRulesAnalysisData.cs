/*
 * Flattens a collection of healthcheck reports into the sorted lists the sheet generator walks.
 * Risks holds every rule id in sorted order. Each report becomes a domain with a sequential ID,
 * and each of its risk rules becomes an anomaly tagged with that ID. Domains are sorted by name
 * and then SID. Anomalies are then reordered by their domain's position in that sorted list and
 * then by RiskID, which is the order the generator's single forward cursor needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PingCastle.Data;
using PingCastle.Healthcheck;
using PingCastle.Rules;

namespace JalleRio
{
	public class ExportRulesAnalysisData
	{
		/// <summary>
		/// Leaves all three lists null.
		/// </summary>
		public ExportRulesAnalysisData()
		{
		}

		public ExportRulesAnalysisData(PingCastleReportCollection<HealthcheckData> consolidation)
		{
			this.Anomalies = new List<ExportRulesAnalysisDataAnomaly>();
			this.DomainNames = new List<ExportRulesAnalysisDataDomain>();
			this.Risks = (from r in PingCastle.Rules.RuleSet<HealthcheckData>.Rules
				select r.RiskId into r
				orderby r
				select r).ToList();
			// The ID is the report's position before sorting, so it stays a stable key once
			// DomainNames is reordered.
			int id = 0;
			foreach (HealthcheckData healthcheckData in consolidation)
			{
				this.DomainNames.Add(new ExportRulesAnalysisDataDomain
				{
					ID = id,
					Name = healthcheckData.DomainFQDN,
					SID = healthcheckData.DomainSid,
					HasData = true,
					Generation = healthcheckData.GenerationDate,
					GlobalScore = healthcheckData.GlobalScore,
					StaleObjectsScore = healthcheckData.StaleObjectsScore,
					PrivilegiedGroupScore = healthcheckData.PrivilegiedGroupScore,
					TrustScore = healthcheckData.TrustScore,
					AnomalyScore = healthcheckData.AnomalyScore
				});
				foreach (HealthcheckRiskRule healthcheckRiskRule in healthcheckData.RiskRules)
				{
					this.Anomalies.Add(new ExportRulesAnalysisDataAnomaly
					{
						DomainID = id,
						Points = healthcheckRiskRule.Points,
						RiskID = healthcheckRiskRule.RiskId,
						Rationale = healthcheckRiskRule.Rationale
					});
				}
				id++;
			}
			this.DomainNames.Sort(delegate(ExportRulesAnalysisDataDomain a, ExportRulesAnalysisDataDomain b)
			{
				int result = string.Compare(a.Name, b.Name);
				if (result == 0)
				{
					result = string.Compare(a.SID, b.SID);
				}
				return result;
			});
			List<int> orderedDomainId = (from d in this.DomainNames
				select d.ID).ToList();
			// For example, if reports "b.local" (ID 0) and "a.local" (ID 1) sort to IDs [1,0],
			// every finding for ID 1 comes first, ordered by RiskID.
			this.Anomalies = (from a in this.Anomalies
				orderby orderedDomainId.IndexOf(a.DomainID), a.RiskID
				select a).ToList();
		}

		public List<ExportRulesAnalysisDataDomain> DomainNames { get; set; }

		public List<string> Risks { get; set; }

		public List<ExportRulesAnalysisDataAnomaly> Anomalies { get; set; }
	}
}
