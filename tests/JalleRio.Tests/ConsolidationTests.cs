/*
 * Checks the group consolidation: reading an entity-map workbook, turning health-check reports
 * into per-domain, per-BU and global statistics, and writing the summary workbook and HTML node
 * maps. The helpers build map rows, write a map with the template generator and capture console
 * output. The tests cover the full job with and without a map, missing or unreadable reports, the
 * parsing rules of the map, report freshness and trust classification, BU counts under both
 * settings of a static switch, and owner guessing for domains seen only through trusts. Static
 * settings changed by a test are restored in finally blocks, so other tests see the values they
 * expect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JalleRio.Model;
using PingCastle.Data;
using PingCastle.Healthcheck;
using Xunit;
using static JalleRio.Tests.Reports;

namespace JalleRio.Tests
{
	public class ConsolidationTests
	{
		/// <summary>
		/// Builds one entity-map row. Status defaults to Active, and the SID stays null unless a
		/// test needs domains told apart by SID.
		/// </summary>
		private static EntityMapDetail Entity(string bu, string entity, string domain, DomainStatus status = DomainStatus.Active, string sid = null)
		{
			return new EntityMapDetail { BU = bu, Entity = entity, Domain = DomainKey.Create(domain, sid), Status = status };
		}

		/// <summary>
		/// Writes the configuration with the same generator that makes the template, so the job
		/// reads a map in the real file format. FileMode.Create truncates any earlier map of that
		/// name.
		/// </summary>
		private static void WriteMap(string file, IDomainConfiguration configuration)
		{
			using (FileStream stream = new FileStream(file, FileMode.Create))
			{
				new DomainConfigurationTemplateGenerator().GenerateGroupReportTeamplate(stream, configuration);
			}
		}

		/// <summary>
		/// Redirects Console.Out while action runs and returns what was written. The finally puts
		/// the previous writer back even when an assertion inside action throws, so later tests
		/// keep a working console.
		/// </summary>
		private static string Capture(Action action)
		{
			TextWriter previous = Console.Out;
			StringWriter writer = new StringWriter();
			Console.SetOut(writer);
			try
			{
				action();
			}
			finally
			{
				Console.SetOut(previous);
			}
			return writer.ToString();
		}

		[Fact]
		public void ConsolidationJobWritesTheSummaryAndTheMaps()
		{
			using (WorkFolder folder = new WorkFolder())
			{
				// The centre domain is given in upper case, yet the simple map below shows it
				// lowercased as node 0, so the job matches it regardless of case.
				Tasks tasks = new Tasks { XmlDirectory = WorkFolder.Reports, FilterReportDate = new DateTime(2026, 12, 10), CenterDomainForSimpliedGraph = "OLD.example.net" };
				Assert.True(tasks.GroupConsolidationTask());
				Assert.Equal(new[] { "BU", "Entity", "Domains", "Trusts", "Discovered AD", "Migrations" }, Xlsx.SheetNames("ad_gc_summary_group.xlsx"));
				Dictionary<string, string> domains = Xlsx.Cells("ad_gc_summary_group.xlsx", "Domains");
				// Without an entity map each report gets a "To be defined" row.
				Assert.Equal("To be defined", domains["A2"]);
				Assert.Equal("corp.example.com", domains["C2"]);
				// These values come from the sample reports in WorkFolder.Reports. Changing those
				// files or the column layout of the Domains sheet changes them.
				Assert.Equal(new[] { "25", "3", "2", "0", "1", "3.2.0.0" }, new[] { domains["F2"], domains["K2"], domains["L2"], domains["M2"], domains["N2"], domains["P2"] });
				Dictionary<string, string> migrations = Xlsx.Cells("ad_gc_summary_group.xlsx", "Migrations");
				// Without a map, a migration row is built from the report's own trust data and
				// notes which domain it came from. The missing A3 shows that only one such row is
				// made.
				Assert.Equal("old.example.net", migrations["A2"]);
				Assert.Equal("Autocreated from corp.example.com data", migrations["G2"]);
				Assert.False(migrations.ContainsKey("A3"));
				string simple = File.ReadAllText("ad_gc_summary_simple_node_map.html");
				// The page embeds JSON with CRLF line ends and fixed indentation, so this match
				// depends on that exact formatting.
				Assert.Contains("\"id\": 0\r\n      ,\"name\": \"old.example.net\"", simple);
				Assert.Contains("child.partner.example.org", File.ReadAllText("ad_gc_summary_full_node_map.html"));

				// With an entity map: statuses, a migration, and reports filtered by date.
				WriteMap("ad_gc_entitymap.xlsx", new BasicDomainConfiguration
				{
					Entities = new OwnerInformationReferences { Entity("HQ", "IT", "corp.example.com"), Entity("HQ", "IT", "old.example.net", DomainStatus.Derogation), Entity("HQ", "Lab", "partner.example.org", DomainStatus.OutOfScope) },
					Migrations = new List<MigrationDetail> { new MigrationDetail { Source = DomainKey.Create("old.example.net", null), Target = DomainKey.Create("corp.example.com", null), StartMigration = new DateTime(2026, 11, 1), EndMigration = new DateTime(2027, 1, 1) } },
					Exceptions = new List<ExceptionDetail>(),
				});
				// Rerunning with the new map and an earlier filter date overwrites the summary.
				tasks.FilterReportDate = new DateTime(2026, 12, 1);
				Assert.True(tasks.GroupConsolidationTask());
				domains = Xlsx.Cells("ad_gc_summary_group.xlsx", "Domains");
				// Only corp and old get rows, and partner, which the map marks OutOfScope, is
				// absent.
				Assert.Equal(new[] { "corp.example.com", "old.example.net" }, new[] { domains["C2"], domains["C3"] });
				Assert.False(domains.ContainsKey("C4"));
				// The 2026-11-20 report of corp: the trust to old is a migration, from either side.
				Assert.Equal(new[] { "2", "1", "1", "0", "3.1.0.0" }, new[] { domains["K2"], domains["L2"], domains["M2"], domains["N2"], domains["P2"] });
				// old is mapped as Derogation and is written back as 3-Exception in column Q. This
				// is the same text the load test below reads as Derogation, so the file can
				// round-trip.
				Assert.Equal(new[] { "1", "1", "3-Exception" }, new[] { domains["M3"], domains["N3"], domains["Q3"] });
				Dictionary<string, string> bu = Xlsx.Cells("ad_gc_summary_group.xlsx", "BU");
				// HQ holds the two domains on the Domains sheet, and columns C and D split them
				// one and one.
				Assert.Equal(new[] { "HQ", "2", "1", "1" }, new[] { bu["A2"], bu["B2"], bu["C2"], bu["D2"] });
			}
		}

		[Fact]
		public void ConsolidationStopsOnMissingOrUnreadableReports()
		{
			using (WorkFolder folder = new WorkFolder())
			{
				// An empty folder is not a failure: the task prints a message and still returns
				// true.
				Directory.CreateDirectory("empty");
				Tasks tasks = new Tasks { XmlDirectory = "empty" };
				Assert.Contains("No report has been found", Capture(() => Assert.True(tasks.GroupConsolidationTask())));

				// An XML file that is not a health-check report is named in the output and no
				// summary workbook is written, although the task still returns true.
				File.WriteAllText(Path.Combine("empty", "notes.xml"), "<notes>not a report</notes>");
				string output = Capture(() => Assert.True(tasks.GroupConsolidationTask()));
				Assert.Contains("notes.xml", output);
				Assert.False(File.Exists("ad_gc_summary_group.xlsx"));
			}
		}

		[Fact]
		public void LoadReadsStatusesDatesAndWarnsOnEmptyWindows()
		{
			using (WorkFolder folder = new WorkFolder())
			{
				// start falls after end, so each window using these two values is empty. The
				// exception row built on them is reported as ignored below.
				double start = new DateTime(2026, 3, 1).ToOADate(), end = new DateTime(2026, 2, 1).ToOADate();
				Xlsx.Write("map.xlsx",
					("Domains", new[] { new object[] { "Domain", "BU", "Status" }, new object[] { "a.test", "B1", "3-Exception" }, new object[] { "b.test", "B1", "abc" }, new object[] { "c.test", "B1", "9" }, new object[] { "d.test", "B1" } }),
					("Migrations", new[] { new object[] { "Source Domain", "Target Domain", "Start migration", "End Migration" }, new object[] { "a.test", "x.test", start, end }, new object[] { "a.test", "b.test" } }),
					("Exceptions", new[] { new object[] { "SID", "Rule", "Start exception", "End exception" }, new object[] { "S-1-5-21-1", "T-SIDFiltering", start, end } }));
				// Starts as null because it is only assigned inside the lambda passed to Capture,
				// which the compiler does not treat as a definite assignment.
				IDomainConfiguration configuration = null;
				// The map may only be read, as in a protected folder; root needs the immutable flag.
				File.SetAttributes("map.xlsx", FileAttributes.ReadOnly);
				// The immutable flag is cleared in the finally even if Load throws, so the file
				// does not stay locked for cleanup.
				Process.Start("chattr", "+i map.xlsx").WaitForExit();
				string output;
				try
				{
					output = Capture(() => configuration = DomainConfiguration.Load("map.xlsx"));
				}
				finally
				{
					Process.Start("chattr", "-i map.xlsx").WaitForExit();
				}
				// Status text maps as follows: 3-Exception to Derogation, non-numeric text to
				// Active, an unknown number such as 9 to OutOfScope, and an empty cell to Active.
				Assert.Equal(new[] { DomainStatus.Derogation, DomainStatus.Active, DomainStatus.OutOfScope, DomainStatus.Active }, configuration.Entities.Cast<EntityMapDetail>().Select(e => e.Status));
				// Dates are stored as OLE Automation numbers and read back as DateTime values. The
				// inverted window is kept as written, not swapped.
				Assert.Equal(new DateTime(2026, 3, 1), configuration.Migrations[0].StartMigration);
				Assert.Equal(new DateTime(2026, 2, 1), configuration.Migrations[0].EndMigration);
				// Without dates the migration is open at both ends.
				Assert.Equal(DateTime.MinValue, configuration.Migrations[1].StartMigration);
				Assert.Equal(DateTime.MaxValue, configuration.Migrations[1].EndMigration);
				// An exceptions row keyed only by SID yields a DomainKey carrying that SID.
				Assert.Equal("S-1-5-21-1", configuration.Exceptions[0].Domain.DomainSID);
				Assert.Equal(new DateTime(2026, 3, 1), configuration.Exceptions[0].StartException);
				// x.test is absent from the Domains sheet, so that migration is dropped with a
				// message. The a.test to b.test row has both ends listed and no dates, so it is
				// kept without any message.
				Assert.Contains("target domain x.test not found in Domains sheet", output);
				Assert.Contains("Migration for a.test -> x.test will be ignored", output);
				Assert.DoesNotContain("Migration for a.test -> b.test", output);
				Assert.Contains("(S-1-5-21-1) -> T-SIDFiltering will be ignored", output);

				// An empty header cell keeps its column, so the cells after it stay under their names.
				Xlsx.Write("gap.xlsx", ("Domains", new[] { new object[] { "Domain", null, "BU", "Status" }, new object[] { "a.test", "note", "B1", "3-Exception" } }),
					("Migrations", new[] { new object[] { "Source Domain", "Target Domain" } }), ("Exceptions", new[] { new object[] { "Domain" } }));
				EntityMapDetail gap = (EntityMapDetail)DomainConfiguration.Load("gap.xlsx").Entities[0];
				Assert.Equal(new object[] { "B1", DomainStatus.Derogation }, new object[] { gap.BU, gap.Status });

				Xlsx.Write("nodomain.xlsx", ("Domains", new[] { new object[] { "BU", "Entity" }, new object[] { "B1", "E1" } }));
				// A Domains sheet with neither a Domain nor a SID column makes the whole load fail
				// with ApplicationException instead of skipping rows.
				ApplicationException error = Assert.Throws<ApplicationException>(() => DomainConfiguration.Load("nodomain.xlsx"));
				Assert.Contains("'Domain' or 'SID'", error.Message);
			}
		}

		[Fact]
		public void StatisticsFollowFreshnessMigrationsAndStatuses()
		{
			// Report ages are measured back from this moment: fresh is 7 days old, week 8, month
			// 32, and removed 0.
			DateTime date = new DateTime(2026, 6, 30, 12, 0, 0);
			HealthcheckData fresh = Report("fresh.test", null, date.AddDays(-7), 40);
			fresh.Trusts.Add(Trust("a.test", null, 3, 0));
			fresh.Trusts.Add(Trust("b.test", null, 1, 0));
			fresh.Trusts.Add(Trust("c.test", null, 3, 0));
			fresh.Trusts.Add(Trust("d.test", null, 3, 0));
			HealthCheckTrustData throughKnown = Trust("e.test", null, 3, 0);
			throughKnown.KnownDomains.Add(new HealthCheckTrustDomainInfoData { DnsName = "k.test" });
			fresh.Trusts.Add(throughKnown);
			PingCastleReportCollection<HealthcheckData> reports = new PingCastleReportCollection<HealthcheckData>();
			reports.Add(fresh);
			reports.Add(Report("week.test", null, date.AddDays(-8), 20));
			reports.Add(Report("month.test", null, date.AddDays(-32), 10));
			// removed.test has the newest report, but its entity is Removed, so it is left out of
			// the statistics, as is the OutOfScope oos.test.
			reports.Add(Report("removed.test", null, date, 90));
			BasicDomainConfiguration configuration = new BasicDomainConfiguration
			{
				Entities = new OwnerInformationReferences { Entity("B1", "E1", "fresh.test"), Entity("B1", "E2", "week.test", DomainStatus.Derogation), Entity("B2", "E3", "month.test"), Entity("B3", "E4", "removed.test", DomainStatus.Removed), Entity("B1", "E1", "oos.test", DomainStatus.OutOfScope), Entity("B4", "E5", "<NoAD>") },
				Migrations = new List<MigrationDetail>
				{
					new MigrationDetail { Source = DomainKey.Create("c.test", null), Target = DomainKey.Create("fresh.test", null), StartMigration = date.AddDays(-30), EndMigration = date },
					new MigrationDetail { Source = DomainKey.Create("fresh.test", null), Target = DomainKey.Create("d.test", null), StartMigration = date.AddDays(-30), EndMigration = date.AddDays(-8) },
					new MigrationDetail { Source = DomainKey.Create("k.test", null), Target = DomainKey.Create("e.test", null), StartMigration = DateTime.MinValue, EndMigration = DateTime.MaxValue },
				},
				Exceptions = new List<ExceptionDetail>(),
			};
			// Step is static, so its value is saved here and restored in the finally, which keeps
			// other tests on their usual setting.
			int step = DomainsInformationAndStatistics.Step;
			try
			{
				// With a step of 3, the 7-day-old fresh report is no longer in time but is still
				// within the week.
				DomainsInformationAndStatistics.Step = 3;
				DomainsInformationAndStatistics statistics = new DomainsInformationAndStatistics(configuration);
				statistics.LoadReports(reports, date);
				// B3 holds only a Removed domain and so has no row. B4 comes from the <NoAD> row
				// and holds no domain.
				Assert.Equal(new[] { "B1", "B2", "B4" }, statistics.BUStatistics.Select(b => b.BU));
				Assert.Empty(statistics.BUStatistics[2].Domains);
				// The three counted domains are fresh, week and month, in that order.
				Assert.Equal(3, statistics.GlobalStatistic.DomainsCount);
				DomainStatistics[] domains = statistics.GlobalStatistic.Domains.ToArray();
				// Step moves only the in-time limit; the week and month limits stay at 8 and 32 days.
				Assert.Equal(new[] { false, true, false, false }, new[] { domains[0].ReportInTime, domains[0].ReportInOneWeek, domains[0].ReportInOneMonth, domains[0].ReportInMoreThanOneMonth });
				// week is 8 days old, which is past the week limit, so it falls in the month
				// bucket. month, at 32 days, is beyond the month limit.
				Assert.Equal(new[] { false, false, true, false }, new[] { domains[1].ReportInTime, domains[1].ReportInOneWeek, domains[1].ReportInOneMonth, domains[1].ReportInMoreThanOneMonth });
				Assert.Equal(new[] { false, false, false, true }, new[] { domains[2].ReportInTime, domains[2].ReportInOneWeek, domains[2].ReportInOneMonth, domains[2].ReportInMoreThanOneMonth });
				Assert.True(domains[1].Derogation);
				// a and d (its migration ended) are unsafe, b is safe, c (reverse direction) and e (known domain) migrate.
				Assert.Equal(new[] { 1, 2, 2 }, new[] { domains[0].SafeTrusts, domains[0].UnsafeTrusts, domains[0].MigrationTrusts });
				// LoadReports can be called again on the same object. With the step back at 7, the
				// 7-day-old report counts as in time.
				DomainsInformationAndStatistics.Step = 7;
				statistics.LoadReports(reports, date);
				Assert.True(statistics.GlobalStatistic.Domains[0].ReportInTime);
				// Without a configuration one is made from the reports.
				statistics = new DomainsInformationAndStatistics(null);
				statistics.LoadReports(reports, date);
				// With no configuration, every report falls under a single BU named To be defined.
				Assert.Equal(new[] { "To be defined" }, statistics.BUStatistics.Select(b => b.BU));
			}
			finally
			{
				DomainsInformationAndStatistics.Step = step;
			}
		}

		[Fact]
		public void BUCountsDependOnWhetherReportsOutweighDerogations()
		{
			// The four domains are: audited and fresh with 30; derogated with an old report
			// scoring 45; derogated with no report; and one with neither.
			DateTime report = new DateTime(2026, 1, 1);
			BUStatistics bu = new BUStatistics();
			bu.Domains.Add(new DomainStatistics { LastReport = report, RiskLevel = 30, ReportInTime = true, ReportInOneWeek = true });
			bu.Domains.Add(new DomainStatistics { LastReport = report, RiskLevel = 45, Derogation = true, ReportInMoreThanOneMonth = true });
			bu.Domains.Add(new DomainStatistics { Derogation = true });
			bu.Domains.Add(new DomainStatistics());
			try
			{
				// With the switch off, derogation wins. The second domain counts only as
				// derogated, and its report is ignored for freshness and for the average, so the
				// average is 30 from the first domain alone.
				BUStatistics.IsReportingAvailableMoreImportantThanDerogation = false;
				Assert.Equal(new[] { 1, 2, 1, 1, 0, 1, 0, 30 }, new[] { bu.DomainAudited, bu.DomainDerogation, bu.DomainNotAudited, bu.DomainReceivedInTime, bu.DomainReceivedButNotInTime, bu.DomainReceivedInOneWeek, bu.DomainReceivedButInMoreThanOneMonth, bu.AverageScore });
				// With the switch on, a report wins. Two domains are audited, the average is (30 +
				// 45) / 2 = 37.5, and the old report counts as received but not in time and as
				// older than a month.
				BUStatistics.IsReportingAvailableMoreImportantThanDerogation = true;
				// 37.5 rounds to even.
				Assert.Equal(new[] { 2, 1, 1, 1, 1, 1, 1, 38 }, new[] { bu.DomainAudited, bu.DomainDerogation, bu.DomainNotAudited, bu.DomainReceivedInTime, bu.DomainReceivedButNotInTime, bu.DomainReceivedInOneWeek, bu.DomainReceivedButInMoreThanOneMonth, bu.AverageScore });
			}
			finally
			{
				// The switch is static, so it is reset here to the value used at the start of the
				// test.
				BUStatistics.IsReportingAvailableMoreImportantThanDerogation = false;
			}
			BUStatistics unaudited = new BUStatistics();
			unaudited.Domains.Add(new DomainStatistics { Derogation = true, LastReport = report, RiskLevel = 5 });
			// A BU whose only domain is derogated has no audited domain and scores 100, while a BU
			// with no domain at all scores 0.
			Assert.Equal(100, unaudited.AverageScore);
			Assert.Equal(0, new BUStatistics().AverageScore);
		}

		[Fact]
		public void DiscoveredDomainsGetAGuessedOwnerAndDuplicateNamesAreFlagged()
		{
			using (WorkFolder folder = new WorkFolder())
			{
				// The SIDs make domains match by SID. So dup.test seen through a trust with S-3 is
				// a different domain from the reported dup.test with S-4, even though the names
				// are the same.
				HealthcheckData own = Report("own.test", "S-1", new DateTime(2026, 1, 1));
				own.Trusts.Add(Trust("dup.test", "S-3", 3, 4));
				HealthCheckTrustData guess = Trust("guess.test", "S-2", 3, 4);
				guess.KnownDomains.Add(new HealthCheckTrustDomainInfoData { DnsName = "far.test", Sid = "S-5" });
				own.Trusts.Add(guess);
				PingCastleReportCollection<HealthcheckData> reports = new PingCastleReportCollection<HealthcheckData>();
				reports.Add(own);
				reports.Add(Report("dup.test", "S-4", new DateTime(2026, 1, 1)));
				// A report may carry no trust list at all.
				HealthcheckData bare = Report("bare.test", "S-6", new DateTime(2026, 1, 1));
				// A null trust list must not break loading, and bare.test adds no trust rows.
				bare.Trusts = null;
				reports.Add(bare);
				BasicDomainConfiguration configuration = new BasicDomainConfiguration
				{
					Entities = new OwnerInformationReferences { Entity("X", "Y", "own.test", sid: "S-1"), Entity("X", "Z", "dup.test", sid: "S-4"), Entity("X", "W", "bare.test", sid: "S-6") },
					Migrations = new List<MigrationDetail>(),
					Exceptions = new List<ExceptionDetail>(),
				};
				DomainsInformationAndStatistics statistics = new DomainsInformationAndStatistics(configuration);
				statistics.LoadReports(reports, new DateTime(2026, 1, 2));
				new DomainReportGenerator(statistics, reports).GenerateGroupReport("summary.xlsx");
				Dictionary<string, string> discovered = Xlsx.Cells("summary.xlsx", "Discovered AD");
				// A discovered domain inherits the BU and entity of the report whose trust
				// revealed it. A name already owned under another SID also gets the duplicate
				// marker.
				Assert.Equal(new[] { "dup.test", "S-3", "X", "Y", "[Duplicate domain name detected] Guessed from own.test (S-1)" }, new[] { discovered["A2"], discovered["B2"], discovered["C2"], discovered["D2"], discovered["E2"] });
				Assert.Equal(new[] { "guess.test", "X", "Guessed from own.test (S-1)" }, new[] { discovered["A3"], discovered["C3"], discovered["E3"] });
				// far.test is known only from the domain information of guess.test's trust, so it
				// gets no owner guess and no note.
				Assert.Equal(new[] { "far.test", "No idea", "No idea" }, new[] { discovered["A4"], discovered["C4"], discovered["D4"] });
				Assert.Null(discovered["E4"]);
				Dictionary<string, string> trusts = Xlsx.Cells("summary.xlsx", "Trusts");
				// Only own.test's two trusts are listed, with none from bare.test.
				Assert.Equal(new[] { "own.test", "own.test" }, new[] { trusts["C2"], trusts["C3"] });
				Assert.False(trusts.ContainsKey("C4"));
				// With no migration in the map and none found in these trusts, the Migrations
				// sheet is not written at all.
				Assert.DoesNotContain("Migrations", Xlsx.SheetNames("summary.xlsx"));
			}
		}
	}
}
