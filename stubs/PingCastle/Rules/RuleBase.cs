// Part of the stand-in for the health-check assembly (see stubs/ in the README).
using System;
using System.Collections.Generic;
using PingCastle.Data;

namespace PingCastle.Rules
{
	public enum RiskRuleCategory
	{
		StaleObjects,
		PrivilegedAccounts,
		Trusts,
		Anomalies,
	}

	public enum RiskModelCategory
	{
		SIDHistory,
		SIDFiltering,
		TGTDelegation,
	}

	public interface IRuleScore
	{
		string RiskId { get; }

		int Points { get; }

		RiskRuleCategory Category { get; }

		RiskModelCategory Model { get; }
	}

	public interface IRiskEvaluation
	{
		int GlobalScore { get; set; }

		int StaleObjectsScore { get; set; }

		int PrivilegiedGroupScore { get; set; }

		int TrustScore { get; set; }

		int AnomalyScore { get; set; }

		IList<IRuleScore> AllRiskRules { get; }
	}

	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public class RuleIntroducedInAttribute : Attribute
	{
		public RuleIntroducedInAttribute(int major, int minor)
		{
			Version = new Version(major, minor);
		}

		public Version Version { get; private set; }
	}

	/// <summary>
	/// A rule gives a fixed number of points for each finding it counts in a report.
	/// </summary>
	public abstract class RuleBase<T>
	{
		public string RiskId { get; protected set; }

		public string Title { get; protected set; }

		public string Description { get; protected set; }

		public string TechnicalExplanation { get; protected set; }

		public string Solution { get; protected set; }

		public string Documentation { get; protected set; }

		public RiskRuleCategory Category { get; protected set; }

		public RiskModelCategory Model { get; protected set; }

		protected int PointsPerFinding { get; set; }

		/// <summary>
		/// Text of the rationale, where {0} is the count of findings.
		/// </summary>
		protected string RationaleFormat { get; set; }

		public int Points { get; private set; }

		public string Rationale { get; private set; }

		public void Initialize()
		{
			Points = 0;
			Rationale = null;
		}

		/// <summary>
		/// Counts the findings of the rule in the report, leaving out those about an excluded domain.
		/// </summary>
		protected abstract int CountFindings(T data, ICollection<DomainKey> excluded);

		public bool Analyze(T data, ICollection<DomainKey> excluded)
		{
			int findings = CountFindings(data, excluded ?? new List<DomainKey>());
			if (findings == 0)
				return false;
			Points = PointsPerFinding * findings;
			Rationale = string.Format(RationaleFormat, findings);
			return true;
		}

		public string GetComputationModelString()
		{
			return PointsPerFinding + " points per finding";
		}
	}
}
