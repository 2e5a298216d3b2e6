/*
 * Aggregates per-domain report status into counts, an average score, first and last update days
 * and trust totals for one BU/Entity pair, and offers orderings over lists of these aggregates.
 * Every figure is recomputed from Domains on each read, so nothing is cached and changes to the
 * list show up at once. The static flag IsReportingAvailableMoreImportantThanDerogation is shared
 * by all instances and decides whether a derogated domain that still has a report counts as
 * reported or as derogated. The sort helpers read these properties, so the flag must be set before
 * sorting.
 */
using System;
using System.Collections.Generic;

namespace JalleRio.Model
{
	public class BUStatistics : IComparable<BUStatistics>
	{
		/// <summary>
		/// When true, a domain with a report counts as reported even if it has a derogation, and
		/// only unreported derogated domains count as derogations; when false, any derogated domain
		/// counts only as a derogation. In either mode DomainAudited + DomainDerogation +
		/// DomainNotAudited equals DomainsCount.
		/// </summary>
		public static bool IsReportingAvailableMoreImportantThanDerogation;

		public BUStatistics()
		{
			// Starting with an empty list lets the counting properties be read before any domain
			// is added.
			this.Domains = new List<DomainStatistics>();
		}

		public string BU { get; set; }

		public string Entity { get; set; }

		public List<DomainStatistics> Domains { get; set; }

		/// <summary>
		/// Counts domains with neither a report nor a derogation; unlike the other counts it gives
		/// the same result in both modes of the static flag.
		/// </summary>
		public int DomainNotAudited
		{
			get
			{
				int num = 0;
				foreach (DomainStatistics domainStatistics in this.Domains)
				{
					num += ((domainStatistics.HasReport || domainStatistics.Derogation) ? 0 : 1);
				}
				return num;
			}
		}

		/// <summary>
		/// With DomainReceivedInTime this splits DomainAudited on ReportInTime: in the same mode
		/// the two always sum to DomainAudited.
		/// </summary>
		public int DomainReceivedButNotInTime
		{
			get
			{
				int num = 0;
				foreach (DomainStatistics domainStatistics in this.Domains)
				{
					if (BUStatistics.IsReportingAvailableMoreImportantThanDerogation)
					{
						num += ((!domainStatistics.HasReport || domainStatistics.ReportInTime) ? 0 : 1);
					}
					else
					{
						num += ((domainStatistics.Derogation || !domainStatistics.HasReport || domainStatistics.ReportInTime) ? 0 : 1);
					}
				}
				return num;
			}
		}

		public int DomainReceivedInTime
		{
			get
			{
				int num = 0;
				foreach (DomainStatistics domainStatistics in this.Domains)
				{
					if (BUStatistics.IsReportingAvailableMoreImportantThanDerogation)
					{
						num += ((!domainStatistics.HasReport || !domainStatistics.ReportInTime) ? 0 : 1);
					}
					else
					{
						num += ((domainStatistics.Derogation || !domainStatistics.HasReport || !domainStatistics.ReportInTime) ? 0 : 1);
					}
				}
				return num;
			}
		}

		/// <summary>
		/// The one-week, one-month and more-than-one-month counts apply the same mode filter as
		/// DomainAudited and only test a different DomainStatistics flag; those flags are set by
		/// callers, so whether these buckets overlap is not decided here.
		/// </summary>
		public int DomainReceivedInOneWeek
		{
			get
			{
				int num = 0;
				foreach (DomainStatistics domainStatistics in this.Domains)
				{
					if (BUStatistics.IsReportingAvailableMoreImportantThanDerogation)
					{
						num += ((!domainStatistics.HasReport || !domainStatistics.ReportInOneWeek) ? 0 : 1);
					}
					else
					{
						num += ((domainStatistics.Derogation || !domainStatistics.HasReport || !domainStatistics.ReportInOneWeek) ? 0 : 1);
					}
				}
				return num;
			}
		}

		public int DomainReceivedInOneMonth
		{
			get
			{
				int num = 0;
				foreach (DomainStatistics domainStatistics in this.Domains)
				{
					if (BUStatistics.IsReportingAvailableMoreImportantThanDerogation)
					{
						num += ((!domainStatistics.HasReport || !domainStatistics.ReportInOneMonth) ? 0 : 1);
					}
					else
					{
						num += ((domainStatistics.Derogation || !domainStatistics.HasReport || !domainStatistics.ReportInOneMonth) ? 0 : 1);
					}
				}
				return num;
			}
		}

		public int DomainReceivedButInMoreThanOneMonth
		{
			get
			{
				int num = 0;
				foreach (DomainStatistics domainStatistics in this.Domains)
				{
					if (BUStatistics.IsReportingAvailableMoreImportantThanDerogation)
					{
						num += ((!domainStatistics.HasReport || !domainStatistics.ReportInMoreThanOneMonth) ? 0 : 1);
					}
					else
					{
						num += ((domainStatistics.Derogation || !domainStatistics.HasReport || !domainStatistics.ReportInMoreThanOneMonth) ? 0 : 1);
					}
				}
				return num;
			}
		}

		public int DomainAudited
		{
			get
			{
				int num = 0;
				foreach (DomainStatistics domainStatistics in this.Domains)
				{
					if (BUStatistics.IsReportingAvailableMoreImportantThanDerogation)
					{
						num += (domainStatistics.HasReport ? 1 : 0);
					}
					else
					{
						num += ((domainStatistics.Derogation || !domainStatistics.HasReport) ? 0 : 1);
					}
				}
				return num;
			}
		}

		public int DomainDerogation
		{
			get
			{
				int num = 0;
				foreach (DomainStatistics domainStatistics in this.Domains)
				{
					if (BUStatistics.IsReportingAvailableMoreImportantThanDerogation)
					{
						num += ((domainStatistics.HasReport || !domainStatistics.Derogation) ? 0 : 1);
					}
					else
					{
						num += (domainStatistics.Derogation ? 1 : 0);
					}
				}
				return num;
			}
		}

		public int DomainsCount
		{
			get
			{
				return this.Domains.Count;
			}
		}

		/// <summary>
		/// Mean RiskLevel over the domains that DomainAudited counts. No domains gives 0, while
		/// domains with none counted gives 100. Math.Round defaults to banker's rounding:
		/// RiskLevels 2 and 3 average 2.5 and round to 2, while 3 and 4 average 3.5 and round to 4.
		/// </summary>
		public int AverageScore
		{
			get
			{
				if (this.Domains.Count == 0)
				{
					return 0;
				}
				int total = 0;
				int count = 0;
				foreach (DomainStatistics domainStatistics in this.Domains)
				{
					if (BUStatistics.IsReportingAvailableMoreImportantThanDerogation)
					{
						if (domainStatistics.HasReport)
						{
							count++;
							total += domainStatistics.RiskLevel;
						}
					}
					else if (!domainStatistics.Derogation && domainStatistics.HasReport)
					{
						count++;
						total += domainStatistics.RiskLevel;
					}
				}
				if (count == 0)
				{
					return 100;
				}
				return (int)Math.Round((double)total / count);
			}
		}

		/// <summary>
		/// Earliest report day among counted domains, with the time of day dropped;
		/// DateTime.MaxValue when no domain qualifies.
		/// </summary>
		public DateTime FirstUpdate
		{
			get
			{
				DateTime result = DateTime.MaxValue;
				foreach (DomainStatistics domainStatistics in this.Domains)
				{
					if (BUStatistics.IsReportingAvailableMoreImportantThanDerogation)
					{
						if (domainStatistics.HasReport && domainStatistics.LastReport < result)
						{
							result = domainStatistics.LastReport.Date;
						}
					}
					else if (!domainStatistics.Derogation && domainStatistics.HasReport && domainStatistics.LastReport < result)
					{
						result = domainStatistics.LastReport.Date;
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Latest report day among counted domains, truncated to midnight; DateTime.MinValue when
		/// none qualifies, the same value that DomainStatistics treats as no report.
		/// </summary>
		public DateTime LastUpdate
		{
			get
			{
				DateTime result = DateTime.MinValue;
				foreach (DomainStatistics domainStatistics in this.Domains)
				{
					if (BUStatistics.IsReportingAvailableMoreImportantThanDerogation)
					{
						if (domainStatistics.HasReport && domainStatistics.LastReport > result)
						{
							result = domainStatistics.LastReport.Date;
						}
					}
					else if (!domainStatistics.Derogation && domainStatistics.HasReport && domainStatistics.LastReport > result)
					{
						result = domainStatistics.LastReport.Date;
					}
				}
				return result;
			}
		}

		/// <summary>
		/// NeutralTrusts is left out of this total. The trust sums ignore derogations and the
		/// static flag and include every domain.
		/// </summary>
		public int TrustCount
		{
			get
			{
				return this.TrustUnsafe + this.TrustSafe + this.TrustMigration;
			}
		}

		public int TrustUnsafe
		{
			get
			{
				int num = 0;
				foreach (DomainStatistics domainStatistics in this.Domains)
				{
					num += domainStatistics.UnsafeTrusts;
				}
				return num;
			}
		}

		public int TrustMigration
		{
			get
			{
				int num = 0;
				foreach (DomainStatistics domainStatistics in this.Domains)
				{
					num += domainStatistics.MigrationTrusts;
				}
				return num;
			}
		}

		public int TrustSafe
		{
			get
			{
				int num = 0;
				foreach (DomainStatistics domainStatistics in this.Domains)
				{
					num += domainStatistics.SafeTrusts;
				}
				return num;
			}
		}

		/// <summary>
		/// Case-insensitive order by BU, then by Entity; this is what List.Sort uses when given no
		/// comparer.
		/// </summary>
		public int CompareTo(BUStatistics other)
		{
			int num = string.Compare(this.BU, other.BU, true);
			if (num == 0)
			{
				num = string.Compare(this.Entity, other.Entity, true);
			}
			return num;
		}

		/// <summary>
		/// Ascending: BUs with the fewest domains lacking reports come first, and ties fall back to
		/// the late, then on-time, then derogation counts. Each comparison re-evaluates these
		/// properties, so every compare walks both Domains lists.
		/// </summary>
		public static void SortForDomainsMissing(List<BUStatistics> conso)
		{
			conso.Sort(delegate(BUStatistics a, BUStatistics b)
			{
				int num = a.DomainNotAudited.CompareTo(b.DomainNotAudited);
				if (num == 0)
				{
					num = a.DomainReceivedButNotInTime.CompareTo(b.DomainReceivedButNotInTime);
				}
				if (num == 0)
				{
					num = a.DomainReceivedInTime.CompareTo(b.DomainReceivedInTime);
				}
				if (num == 0)
				{
					num = a.DomainDerogation.CompareTo(b.DomainDerogation);
				}
				return num;
			});
		}

		/// <summary>
		/// Lowest average score first; on equal scores the BU with more audited domains comes
		/// first, because b and a are swapped in the second comparison.
		/// </summary>
		public static void SortForScore(List<BUStatistics> conso)
		{
			conso.Sort(delegate(BUStatistics a, BUStatistics b)
			{
				int num = a.AverageScore.CompareTo(b.AverageScore);
				if (num == 0)
				{
					num = b.DomainAudited.CompareTo(a.DomainAudited);
				}
				return num;
			});
		}

		/// <summary>
		/// Ascending by unsafe, then migration, then safe trust totals.
		/// </summary>
		public static void SortForTrusts(List<BUStatistics> details)
		{
			details.Sort(delegate(BUStatistics a, BUStatistics b)
			{
				int num = a.TrustUnsafe.CompareTo(b.TrustUnsafe);
				if (num == 0)
				{
					num = a.TrustMigration.CompareTo(b.TrustMigration);
				}
				if (num == 0)
				{
					num = a.TrustSafe.CompareTo(b.TrustSafe);
				}
				return num;
			});
		}

		/// <summary>
		/// Every step is negated, giving descending order: domains with no report and no derogation
		/// first, then derogated before non-derogated, then higher RiskLevel, then names in reverse
		/// case-insensitive order. Since true compares above false, negation puts the true cases
		/// first.
		/// </summary>
		public void SortDomains()
		{
			this.Domains.Sort(delegate(DomainStatistics a, DomainStatistics b)
			{
				// Same condition as DomainNotAudited, because a LastReport equal to MinValue is
				// what HasReport reads as no report.
				bool missing = a.LastReport == DateTime.MinValue && !a.Derogation;
				int num = -missing.CompareTo(b.LastReport == DateTime.MinValue && !b.Derogation);
				if (num == 0)
				{
					num = -a.Derogation.CompareTo(b.Derogation);
				}
				if (num == 0)
				{
					num = -a.RiskLevel.CompareTo(b.RiskLevel);
				}
				if (num == 0)
				{
					num = -string.Compare(a.Domain, b.Domain, StringComparison.InvariantCultureIgnoreCase);
				}
				return num;
			});
		}

		/// <summary>
		/// Sorts by BU only, so rows sharing a BU but differing in Entity get no defined order, as
		/// List.Sort is not stable.
		/// </summary>
		public static void SortForName(List<BUStatistics> details)
		{
			details.Sort((BUStatistics a, BUStatistics b) => string.Compare(a.BU, b.BU, true));
		}
	}
}
