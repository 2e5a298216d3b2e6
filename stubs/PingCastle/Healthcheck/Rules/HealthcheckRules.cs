// Part of the stand-in for the health-check assembly (see stubs/ in the README).
using System.Collections.Generic;
using PingCastle.Data;
using PingCastle.Rules;

namespace PingCastle.Healthcheck.Rules
{
	[RuleIntroducedIn(2, 5)]
	public class HeatlcheckRuleStaledSIDHistory : RuleBase<HealthcheckData>
	{
		public HeatlcheckRuleStaledSIDHistory()
		{
			RiskId = "S-SIDHistory";
			Title = "Check if SID history is used on accounts";
			Description = "Accounts carry SID history from other domains, which keeps the rights of the old identity.";
			TechnicalExplanation = "The sIDHistory attribute of an account holds SIDs of another domain; a migration leaves them behind.";
			Solution = "Once the migration is over, clear the SID history of the accounts.";
			Documentation = "Count of domains found in the SID history of accounts.";
			Category = RiskRuleCategory.StaleObjects;
			Model = RiskModelCategory.SIDHistory;
			PointsPerFinding = 5;
			RationaleFormat = "{0} domain(s) found in SID history";
		}

		protected override int CountFindings(HealthcheckData data, ICollection<DomainKey> excluded)
		{
			int count = 0;
			if (data.UserAccountData != null)
			{
				foreach (HealthcheckSIDHistoryData sidHistory in data.UserAccountData.ListDomainSidHistory)
				{
					if (!excluded.Contains(sidHistory.Domain))
						count++;
				}
			}
			return count;
		}
	}

	[RuleIntroducedIn(2, 4)]
	public class HeatlcheckRuleTrustSIDFiltering : RuleBase<HealthcheckData>
	{
		public HeatlcheckRuleTrustSIDFiltering()
		{
			RiskId = "T-SIDFiltering";
			Title = "Check if SID filtering is active on trusts";
			Description = "Outbound trusts without SID filtering let the trusted domain claim any SID of this domain.";
			TechnicalExplanation = "SID filtering is active on an external trust when it is quarantined, and on a forest trust unless it is treated as external.";
			Solution = "Enable SID filtering (quarantine) on the trust.";
			Documentation = "Count of trusts whose SID filtering is off.";
			Category = RiskRuleCategory.Trusts;
			Model = RiskModelCategory.SIDFiltering;
			PointsPerFinding = 10;
			RationaleFormat = "{0} trust(s) without SID filtering";
		}

		protected override int CountFindings(HealthcheckData data, ICollection<DomainKey> excluded)
		{
			int count = 0;
			foreach (HealthCheckTrustData trust in data.Trusts)
			{
				if (TrustAnalyzer.GetSIDFiltering(trust) == "No" && !excluded.Contains(trust.Domain))
					count++;
			}
			return count;
		}
	}

	[RuleIntroducedIn(2, 7)]
	public class HeatlcheckRuleTrustTGTDelegation : RuleBase<HealthcheckData>
	{
		public HeatlcheckRuleTrustTGTDelegation()
		{
			RiskId = "T-TGTDelegation";
			Title = "Check if TGT delegation is enabled on trusts";
			Description = "Trusts that allow TGT delegation let an unconstrained delegation server of the other side get tickets of this domain.";
			TechnicalExplanation = "The trust attribute 0x800 (cross organization enable TGT delegation) is set.";
			Solution = "Remove the TGT delegation flag from the trust.";
			Documentation = "Count of trusts with TGT delegation enabled.";
			Category = RiskRuleCategory.Trusts;
			Model = RiskModelCategory.TGTDelegation;
			PointsPerFinding = 5;
			RationaleFormat = "{0} trust(s) with TGT delegation enabled";
		}

		protected override int CountFindings(HealthcheckData data, ICollection<DomainKey> excluded)
		{
			int count = 0;
			foreach (HealthCheckTrustData trust in data.Trusts)
			{
				if ((trust.TrustAttributes & 0x800) != 0 && !excluded.Contains(trust.Domain))
					count++;
			}
			return count;
		}
	}
}
