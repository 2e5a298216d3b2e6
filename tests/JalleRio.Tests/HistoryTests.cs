/*
 * Checks the history job and ChangeAnalyzer. The job takes snapshots at a fixed step back from the
 * newest report kept by the filter date and writes score, global, BU, entity and change sheets.
 * ChangeAnalyzer compares the trust lists of consecutive snapshots and dates each change at the
 * later snapshot of the pair, attaching the mapped owner when one exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleRio.Model;
using PingCastle.Data;
using PingCastle.Healthcheck;
using Xunit;
using static JalleRio.Tests.Reports;

namespace JalleRio.Tests
{
	public class HistoryTests
	{
		[Fact]
		public void HistoryJobWritesSnapshotsEveryStepBackFromTheNewestReport()
		{
			using (WorkFolder folder = new WorkFolder())
			{
				Tasks tasks = new Tasks { XmlDirectory = WorkFolder.Reports, FilterReportDate = new DateTime(2026, 12, 1) };
				try
				{
					// A 14-day step gives snapshots at the newest report and at 14 and 28 days
					// before it.
					tasks.OverviewStep = 14;
					Assert.True(tasks.HistoryConsolidationTask());
				}
				finally
				{
					tasks.OverviewStep = 7;
				}
				Assert.Equal(new[] { "Score History", "Global History", "BU History", "Entity History", "Change History" }, Xlsx.SheetNames("ad_gc_history.xlsx"));
				Dictionary<string, string> scores = Xlsx.Cells("ad_gc_history.xlsx", "Score History");
				// The 2026-12-08 report is after the filter date.
				Assert.Equal(new[] { "To be defined", "corp.example.com", "20", "old.example.net", "partner.example.org" }, new[] { scores["A2"], scores["C2"], scores["F2"], scores["C3"], scores["C4"] });
				// Only three domains appear on the Score History sheet.
				Assert.False(scores.ContainsKey("A5"));
				Dictionary<string, string> global = Xlsx.Cells("ad_gc_history.xlsx", "Global History");
				DateTime newest = new DateTime(2026, 11, 25, 14, 0, 0);
				// Snapshot dates are stored as OLE Automation numbers written with invariant
				// culture, so they are parsed the same way here.
				Assert.Equal(new[] { newest, newest.AddDays(-14), newest.AddDays(-28) }, new[] { "A2", "A3", "A4" }.Select(c => DateTime.FromOADate(double.Parse(global[c], System.Globalization.CultureInfo.InvariantCulture))));
				// Only the three snapshots are written.
				Assert.False(global.ContainsKey("A5"));
				// Three domains at the newest snapshot, only partner's report at the oldest.
				Assert.Equal(new[] { "3", "3", "3", "1" }, new[] { global["B2"], global["C2"], global["B4"], global["C4"] });
				Dictionary<string, string> changes = Xlsx.Cells("ad_gc_history.xlsx", "Change History");
				// The Change History sheet is written with its header even though this test checks
				// no change rows.
				Assert.Equal("Change", changes["F1"]);
			}
		}

		[Fact]
		public void ChangesAreDatedAtTheLaterSnapshotOfEachPair()
		{
			DateTime day0 = new DateTime(2026, 1, 1);
			HealthcheckData first = Report("a.test", null, day0);
			first.Trusts.Add(Trust("b.test", null, 3, 4));
			HealthcheckData second = Report("a.test", null, day0.AddDays(14));
			second.Trusts.Add(Trust("c.test", null, 3, 4));
			PingCastleReportHistoryCollection<HealthcheckData> history = new PingCastleReportHistoryCollection<HealthcheckData>();
			history.Add(first);
			history.Add(second);
			EntityMapDetail owner = new EntityMapDetail { BU = "B", Entity = "E", Domain = DomainKey.Create("c.test", null) };
			OwnerInformationReferences entities = new OwnerInformationReferences { owner };

			// Snapshots on days 15, 8 and 1: b leaves and c appears between days 8 and 15.
			List<ChangeAnalyzed> changes = new ChangeAnalyzer(day0.AddDays(15), history, entities).Analyze();
			Assert.Equal(2, changes.Count);
			Assert.Equal(new[] { "b.test", "c.test" }, changes.Select(c => c.Domain.DomainName));
			Assert.Equal(new[] { ChangeStatus.Removed, ChangeStatus.Discovered }, changes.Select(c => c.Status));
			Assert.All(changes, c => Assert.Equal(day0.AddDays(15), c.Date));
			// b.test has no owner in the map, while c.test's change carries the very instance from
			// the map.
			Assert.Null(changes[0].Entity);
			Assert.Same(owner, changes[1].Entity);

			// An analysis date before any report gives snapshots with no data, so no change is
			// found.
			Assert.Empty(new ChangeAnalyzer(day0.AddDays(-1), history, entities).Analyze());
		}
	}
}
