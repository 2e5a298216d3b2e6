// Part of the stand-in for the health-check assembly (see stubs/ in the README).
using System;
using System.Collections;
using System.Collections.Generic;

namespace PingCastle.Data
{
	public interface IPingCastleReport
	{
		DomainKey Domain { get; }

		DateTime GenerationDate { get; }
	}

	/// <summary>
	/// Holds one report per domain: adding a report of a domain already held keeps the newer one.
	/// </summary>
	public class PingCastleReportCollection<T> : IEnumerable<T> where T : IPingCastleReport
	{
		private readonly List<T> reports = new List<T>();

		public int Count
		{
			get { return reports.Count; }
		}

		public void Add(T report)
		{
			for (int i = 0; i < reports.Count; i++)
			{
				if (reports[i].Domain == report.Domain)
				{
					if (reports[i].GenerationDate < report.GenerationDate)
						reports[i] = report;
					return;
				}
			}
			reports.Add(report);
		}

		public T GetDomain(DomainKey domain)
		{
			foreach (T report in reports)
			{
				if (report.Domain == domain)
					return report;
			}
			return default(T);
		}

		public IEnumerator<T> GetEnumerator()
		{
			return reports.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// Holds every report loaded, several per domain, and gives the state at any date.
	/// </summary>
	public class PingCastleReportHistoryCollection<T> : IEnumerable<T> where T : IPingCastleReport
	{
		private readonly List<T> reports = new List<T>();

		public int Count
		{
			get { return reports.Count; }
		}

		public void Add(T report)
		{
			reports.Add(report);
		}

		public DateTime MinDate
		{
			get
			{
				DateTime result = DateTime.MaxValue;
				foreach (T report in reports)
				{
					if (report.GenerationDate < result)
						result = report.GenerationDate;
				}
				return result;
			}
		}

		public DateTime MaxDate
		{
			get
			{
				DateTime result = DateTime.MinValue;
				foreach (T report in reports)
				{
					if (report.GenerationDate > result)
						result = report.GenerationDate;
				}
				return result;
			}
		}

		/// <summary>
		/// For each domain, its latest report generated on or before the date.
		/// </summary>
		public PingCastleReportCollection<T> GetDataReportAtDate(DateTime date)
		{
			PingCastleReportCollection<T> result = new PingCastleReportCollection<T>();
			foreach (T report in reports)
			{
				if (report.GenerationDate <= date)
					result.Add(report);
			}
			return result;
		}

		public PingCastleReportCollection<T> ToLatestReportCollection()
		{
			return GetDataReportAtDate(DateTime.MaxValue);
		}

		/// <summary>
		/// One key per report held, ordered by domain then date.
		/// </summary>
		public IEnumerable<int> GetKeyPoints()
		{
			List<int> keys = new List<int>();
			for (int i = 0; i < reports.Count; i++)
				keys.Add(i);
			keys.Sort(delegate (int a, int b)
			{
				int result = reports[a].Domain.CompareTo(reports[b].Domain);
				if (result == 0)
					result = reports[a].GenerationDate.CompareTo(reports[b].GenerationDate);
				return result;
			});
			return keys;
		}

		public T GetItem(int key)
		{
			return reports[key];
		}

		public IEnumerator<T> GetEnumerator()
		{
			return reports.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
