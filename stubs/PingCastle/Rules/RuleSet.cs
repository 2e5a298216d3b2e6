// Part of the stand-in for the health-check assembly (see stubs/ in the README).
using System;
using System.Collections.Generic;

namespace PingCastle.Rules
{
	public static class RuleSet<T> where T : IRiskEvaluation
	{
		private static List<RuleBase<T>> rules;

		/// <summary>
		/// One instance of every rule of this assembly for T, ordered by RiskId.
		/// </summary>
		public static List<RuleBase<T>> Rules
		{
			get
			{
				if (rules == null)
				{
					List<RuleBase<T>> list = new List<RuleBase<T>>();
					foreach (Type type in typeof(RuleBase<T>).Assembly.GetTypes())
					{
						if (!type.IsAbstract && typeof(RuleBase<T>).IsAssignableFrom(type))
							list.Add((RuleBase<T>)Activator.CreateInstance(type));
					}
					list.Sort((a, b) => string.CompareOrdinal(a.RiskId, b.RiskId));
					rules = list;
				}
				return rules;
			}
		}

		public static string GetRuleDescription(string riskId)
		{
			foreach (RuleBase<T> rule in Rules)
			{
				if (rule.RiskId == riskId)
					return rule.Description;
			}
			return string.Empty;
		}

		/// <summary>
		/// Each category scores the sum of its rules' points, at most 100; the global score is the
		/// highest category.
		/// </summary>
		public static void ReComputeTotals(T data, IEnumerable<IRuleScore> rules)
		{
			int stale = 0, privileged = 0, trusts = 0, anomalies = 0;
			foreach (IRuleScore rule in rules)
			{
				switch (rule.Category)
				{
					case RiskRuleCategory.StaleObjects:
						stale += rule.Points;
						break;
					case RiskRuleCategory.PrivilegedAccounts:
						privileged += rule.Points;
						break;
					case RiskRuleCategory.Trusts:
						trusts += rule.Points;
						break;
					case RiskRuleCategory.Anomalies:
						anomalies += rule.Points;
						break;
				}
			}
			data.StaleObjectsScore = Math.Min(stale, 100);
			data.PrivilegiedGroupScore = Math.Min(privileged, 100);
			data.TrustScore = Math.Min(trusts, 100);
			data.AnomalyScore = Math.Min(anomalies, 100);
			data.GlobalScore = Math.Max(Math.Max(data.StaleObjectsScore, data.PrivilegiedGroupScore), Math.Max(data.TrustScore, data.AnomalyScore));
		}
	}
}
