/*
 * Checks the rules export and score recompute against expected cell values and rule lists. Two
 * facts run the rules and matrix jobs on the sample reports inside a temporary working folder,
 * after WriteSampleMap has written the entity map, and then read the workbooks back. The other
 * facts call ReportScoreAndTrustRecomputer and ExportRulesAnalysis directly on reports built in
 * memory. The map and FilterDate together decide which domains count as migrating, excepted or out
 * of scope at report time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using JalleRio.Model;
using PingCastle.Data;
using PingCastle.Healthcheck;
using PingCastle.Rules;
using Xunit;
using static JalleRio.Tests.Reports;

namespace JalleRio.Tests
{
	public class RulesTests
	{
		/// <summary>
		/// Passed as FilterReportDate to both jobs. It falls inside both the migration window and
		/// the exception window written by WriteSampleMap, so both apply.
		/// </summary>
		private static readonly DateTime FilterDate = new DateTime(2026, 12, 10);

		/// <summary>
		/// An entity map for the sample reports: corp migrates from old, partner's SID filtering is
		/// accepted, old is out of scope.
		/// </summary>
		private static void WriteSampleMap()
		{
			// Xlsx.Write takes only strings and numbers, so the window dates are stored as OLE
			// Automation numbers through ToOADate.
			Xlsx.Write("ad_gc_entitymap.xlsx",
				("Domains", new[] { new object[] { "BU", "Entity", "Domain", "Status" }, new object[] { "HQ", "IT", "corp.example.com", "1-Active" }, new object[] { "HQ", "IT", "old.example.net", "9-Out Of Scope" }, new object[] { "Partners", "Desk", "partner.example.org", "1-Active" } }),
				("Migrations", new[] { new object[] { "Source Domain", "Target Domain", "Start migration", "End Migration" }, new object[] { "old.example.net", "corp.example.com", new DateTime(2026, 11, 1).ToOADate(), new DateTime(2027, 2, 1).ToOADate() } }),
				("Exceptions", new[] { new object[] { "Domain", "Rule", "Start exception", "End exception" }, new object[] { "partner.example.org", "T-SIDFiltering", new DateTime(2026, 10, 1).ToOADate(), new DateTime(2027, 1, 1).ToOADate() } }));
		}

		[Fact]
		public void RulesJobListsTheCatalogueAndTheRulesLeftAfterRecompute()
		{
			// WorkFolder makes the temporary folder the current directory, so the relative names
			// used here, such as "reports" and the xlsx files, resolve inside it.
			using (WorkFolder folder = new WorkFolder())
			{
				WriteSampleMap();
				// A rationale with markup: the text around the bold run keeps its spaces.
				Directory.CreateDirectory("reports");
				// The sample reports are copied first so the corp report can be edited without
				// changing the shared originals.
				foreach (string file in Directory.GetFiles(WorkFolder.Reports))
					File.Copy(file, Path.Combine("reports", Path.GetFileName(file)));
				string corp = Path.Combine("reports", "ad_hc_corp.example.com_20261208.xml");
				// The tags are XML-escaped so the report file stays well-formed; once parsed, the
				// rationale text holds a literal bold tag pair.
				File.WriteAllText(corp, File.ReadAllText(corp).Replace("The group CORP$$$ used", "The group &lt;b&gt;CORP$$$&lt;/b&gt; used"));
				Assert.True(new Tasks { XmlDirectory = "reports", FilterReportDate = FilterDate }.RulesReportTask());
				Dictionary<string, string> explanation = Xlsx.Cells("ad_gc_rules.xlsx", "Rules Explanation");
				// Row 2 of the catalogue: rule id in A, 2.5 in E and the points description in F.
				Assert.Equal(new[] { "S-SIDHistory", "2.5", "5 points per finding" }, new[] { explanation["A2"], explanation["E2"], explanation["F2"] });
				Assert.Equal(new[] { "T-SIDFiltering", "T-TGTDelegation" }, new[] { explanation["A3"], explanation["A4"] });
				Dictionary<string, string> matched = Xlsx.Cells("ad_gc_rules.xlsx", "Rules Matched");
				// corp: SID history rescored without old, S-Domain$$$ kept (corp is the target), SID filtering dropped.
				Assert.Equal(new[] { "HQ", "IT", "1-Active", "corp.example.com", "S-SIDHistory", "5", "1 domain(s) found in SID history" }, new[] { matched["A2"], matched["B2"], matched["C2"], matched["D2"], matched["H2"], matched["I2"], matched["K2"] });
				// Column J of the S-Domain$$$ row is empty, and row 4 holds the remaining trust
				// rule.
				Assert.Equal(new[] { "S-Domain$$$", "", "T-TGTDelegation" }, new[] { matched["H3"], matched["J3"], matched["H4"] });
				// old is out of scope and partner's only rule is excepted.
				Assert.False(matched.ContainsKey("A5"));
				using (SpreadsheetDocument document = SpreadsheetDocument.Open("ad_gc_rules.xlsx", false))
				{
					// This reads raw cells rather than Xlsx.Cells because the check concerns the
					// separate Text runs. Single also fails if the rationale is found in no cell
					// or in several.
					Cell rationale = document.WorkbookPart.WorksheetParts.SelectMany(p => p.Worksheet.Descendants<Cell>()).Single(c => c.InnerText.StartsWith("The group CORP$$$"));
					Assert.Equal(new[] { "The group ", "CORP$$$", " used to audit SID history is present" }, rationale.Descendants<Text>().Select(t => t.Text));
					// t.Space.Value throws if a run has no space attribute, so every run must
					// carry Preserve.
					Assert.All(rationale.Descendants<Text>(), t => Assert.Equal(SpaceProcessingModeValues.Preserve, t.Space.Value));
				}
			}
		}

		[Fact]
		public void MatrixJobPivotsTheRulesByDomain()
		{
			using (WorkFolder folder = new WorkFolder())
			{
				WriteSampleMap();
				// The matrix job reads the unedited sample reports straight from
				// WorkFolder.Reports.
				Assert.True(new Tasks { XmlDirectory = WorkFolder.Reports, FilterReportDate = FilterDate }.GroupMatrixTask());
				Dictionary<string, string> cells = Xlsx.Cells("ad_gc_matrix.xlsx", "Rules");
				Assert.Equal(new[] { "S-SIDHistory", "T-SIDFiltering", "T-TGTDelegation" }, new[] { cells["B1"], cells["C1"], cells["D1"] });
				// old.example.net still gets a row here, although the rules job leaves it out.
				Assert.Equal(new[] { "corp.example.com", "old.example.net", "partner.example.org" }, new[] { cells["A2"], cells["A3"], cells["A4"] });
				// Cells are read by indexing, so each domain/rule cell must exist, holding null
				// where there is no finding.
				Assert.Equal(new[] { "5", null, "5" }, new[] { cells["B2"], cells["C2"], cells["D2"] });
				Assert.Equal("10", cells["C3"]);
				// partner.example.org's SID filtering is removed by its exception, while
				// old.example.net keeps 10 points in C3.
				Assert.Null(cells["C4"]);
				using (SpreadsheetDocument document = SpreadsheetDocument.Open("ad_gc_matrix.xlsx", false))
				{
					WorksheetPart sheet = document.WorkbookPart.WorksheetParts.First();
					Assert.Equal(1U, (uint)sheet.Worksheet.Descendants<Cell>().First(c => c.CellReference == "B2").StyleIndex);
					// Each comment is flattened to "reference:text", so StartsWith checks the
					// anchor cell and Contains checks the content.
					List<string> notes = sheet.WorksheetCommentsPart.Comments.Descendants<Comment>().Select(c => c.Reference + ":" + c.InnerText).ToList();
					Assert.Contains(notes, n => n.StartsWith("B1:") && n.Contains("Title: Check if SID history is used on accounts"));
					Assert.Contains(notes, n => n.StartsWith("A2:") && n.Contains("Score: 20"));
					Assert.Contains(notes, n => n.StartsWith("D2:") && n.Contains("Rationale: 1 trust(s) with TGT delegation enabled"));
				}
			}
		}

		/// <summary>
		/// A fresh corp.test report with two SID history domains, two trusts and five rules. The
		/// stale rules total 25 and the trust rules total 30. P-Other's 120 points exceed 100, so
		/// the capped category score can be seen.
		/// </summary>
		private static HealthcheckData MigratingReport()
		{
			HealthcheckData data = Report("corp.test", null, new DateTime(2026, 5, 1));
			data.UserAccountData = new HealthcheckAccountData();
			data.UserAccountData.ListDomainSidHistory.Add(new HealthcheckSIDHistoryData { FriendlyName = "old.test" });
			data.UserAccountData.ListDomainSidHistory.Add(new HealthcheckSIDHistoryData { FriendlyName = "older.test" });
			data.Trusts.Add(Trust("old.test", null, 3, 0x800));
			data.Trusts.Add(Trust("new.test", null, 3, 0x800));
			data.RiskRules.Add(Rule("S-SIDHistory", 10, RiskRuleCategory.StaleObjects));
			data.RiskRules.Add(Rule("S-Domain$$$", 15, RiskRuleCategory.StaleObjects));
			data.RiskRules.Add(Rule("T-SIDFiltering", 20, RiskRuleCategory.Trusts));
			data.RiskRules.Add(Rule("T-TGTDelegation", 10, RiskRuleCategory.Trusts));
			data.RiskRules.Add(Rule("P-Other", 120, RiskRuleCategory.PrivilegedAccounts));
			return data;
		}

		private static MigrationDetail Migration(string source, string target, DateTime start, DateTime end)
		{
			// Both domains are keyed by name only, with a null SID.
			return new MigrationDetail { Source = DomainKey.Create(source, null), Target = DomainKey.Create(target, null), StartMigration = start, EndMigration = end };
		}

		[Fact]
		public void MigrationsRescoreOrDropTheMigrationAwareRules()
		{
			DateTime date = new DateTime(2026, 5, 1);
			// old.test to corp.test spans the report date. corp.test to new.test starts and ends
			// exactly on it and still counts. The older.test migration ended one second before, so
			// older.test stays in SID history.
			HealthcheckData data = MigratingReport();
			// old -> corp is running; corp -> new is running; the migration from older ended before the report.
			new ReportScoreAndTrustRecomputer(new List<ExceptionDetail>(), new List<MigrationDetail>
			{
				Migration("old.test", "corp.test", date.AddDays(-1), date.AddDays(1)),
				Migration("corp.test", "new.test", date, date),
				Migration("older.test", "corp.test", date.AddDays(-10), date.AddSeconds(-1)),
			}).RecomputeScore(data);
			HealthcheckRiskRule sidHistory = data.RiskRules.Single(r => r.RiskId == "S-SIDHistory");
			// Two SID history domains at 10 points lose old.test, leaving one at 5 points.
			Assert.Equal(5, sidHistory.Points);
			Assert.Equal("1 domain(s) found in SID history", sidHistory.Rationale);
			// Both trusts reach a migrating domain, so the TGT delegation rule has nothing left.
			Assert.Equal(new[] { "S-SIDHistory", "P-Other" }, data.RiskRules.Select(r => r.RiskId));
			// S-Domain$$$ is dropped because corp.test is a migration source, which leaves stale
			// at 5. P-Other's 120 is capped to 100, and the global score matches that capped 100.
			Assert.Equal(new[] { 5, 100, 0, 0, 100 }, new[] { data.StaleObjectsScore, data.PrivilegiedGroupScore, data.TrustScore, data.AnomalyScore, data.GlobalScore });

			// RecomputeScore changes the report in place, so the second scenario starts from a new
			// report.
			data = MigratingReport();
			new ReportScoreAndTrustRecomputer(new List<ExceptionDetail>(), new List<MigrationDetail> { Migration("new.test", "corp.test", date.AddDays(-1), date.AddDays(1)) }).RecomputeScore(data);
			// Not the source of a migration: S-Domain$$$ stays; the trust rules keep old.test only.
			Assert.Equal(new[] { "S-SIDHistory", "S-Domain$$$", "T-SIDFiltering", "T-TGTDelegation", "P-Other" }, data.RiskRules.Select(r => r.RiskId));
			// Only new.test of the two trusts is migrating, so T-SIDFiltering goes from 20 to 10
			// and T-TGTDelegation from 10 to 5. That gives Stale 10+15=25 and Trust 10+5=15.
			Assert.Equal(new[] { 10, 15, 10, 5 }, data.RiskRules.Take(4).Select(r => r.Points));
			Assert.Equal(new[] { 25, 15 }, new[] { data.StaleObjectsScore, data.TrustScore });
		}

		[Fact]
		public void ExceptionsRemoveTheirRuleInsideTheirWindowOnly()
		{
			DateTime date = new DateTime(2026, 5, 1);
			// Builds a fresh report for each exception and returns the rule ids left after
			// recompute.
			Func<ExceptionDetail, List<string>> remaining = delegate (ExceptionDetail exception)
			{
				HealthcheckData data = MigratingReport();
				new ReportScoreAndTrustRecomputer(new List<ExceptionDetail> { exception }, new List<MigrationDetail>()).RecomputeScore(data);
				return data.RiskRules.Select(r => r.RiskId).ToList();
			};
			// The rule is written as "p-other" while the report holds "P-Other", so the removals
			// below show that rule matching ignores case.
			Func<string, DateTime, DateTime, ExceptionDetail> exceptionOf = (domain, start, end) => new ExceptionDetail { Domain = DomainKey.Create(domain, null), Rule = "p-other", StartException = start, EndException = end };
			// A window that starts and ends on the report date still applies.
			Assert.DoesNotContain("P-Other", remaining(exceptionOf("corp.test", date, date)));
			// "*" matches any domain.
			Assert.DoesNotContain("P-Other", remaining(exceptionOf("*", date.AddDays(-1), date)));
			// A window starting one second after the report does not apply.
			Assert.Contains("P-Other", remaining(exceptionOf("*", date.AddSeconds(1), date.AddDays(1))));
			Assert.Contains("P-Other", remaining(exceptionOf("corp.test", date.AddDays(-1), date.AddSeconds(-1))));
			// An exception for another domain leaves corp.test's rule in place.
			Assert.Contains("P-Other", remaining(exceptionOf("other.test", date, date)));
		}

		[Fact]
		public void MatrixCursorSkipsFindingsOutsideTheCatalogue()
		{
			HealthcheckData first = Report("b.test", null, new DateTime(2026, 1, 1));
			first.RiskRules.Add(Rule("Z-Unknown", 40, RiskRuleCategory.Anomalies));
			first.RiskRules.Add(Rule("T-TGTDelegation", 35, RiskRuleCategory.Trusts));
			first.RiskRules.Add(Rule("S-Domain$$$", 15, RiskRuleCategory.StaleObjects));
			// A zero-point finding must give a cell holding "0", distinct from an empty cell.
			first.RiskRules.Add(Rule("S-SIDHistory", 0, RiskRuleCategory.StaleObjects));
			HealthcheckData second = Report("a.test", null, new DateTime(2026, 1, 1));
			// Rules outside the catalogue, such as the two unknown ids and S-Domain$$$, get no
			// column; B to D match the matrix job's headers.
			second.RiskRules.Add(Rule("A-Unknown", 5, RiskRuleCategory.Anomalies));
			second.RiskRules.Add(Rule("T-SIDFiltering", 20, RiskRuleCategory.Trusts));
			PingCastleReportCollection<HealthcheckData> reports = new PingCastleReportCollection<HealthcheckData>();
			reports.Add(first);
			// b.test is added before a.test, yet the expected rows put a.test first.
			reports.Add(second);
			using (MemoryStream stream = new MemoryStream())
			{
				new ExportRulesAnalysis().GenerateReport(stream, new ExportRulesAnalysisData(reports));
				// The stream is rewound so the package is read from its start.
				stream.Position = 0;
				using (SpreadsheetDocument document = SpreadsheetDocument.Open(stream, false))
				{
					Dictionary<string, Cell> cells = document.WorkbookPart.WorksheetParts.First().Worksheet.Descendants<Cell>().ToDictionary(c => (string)c.CellReference);
					// A null CellValue gives null, which separates empty cells from "0".
					Func<string, string> value = reference => cells[reference].CellValue == null ? null : cells[reference].CellValue.Text;
					Assert.Equal(new[] { "a.test", null, "20", null }, new[] { cells["A2"].InnerText, value("B2"), value("C2"), value("D2") });
					Assert.Equal(new[] { "b.test", "0", null, "35" }, new[] { cells["A3"].InnerText, value("B3"), value("C3"), value("D3") });
					// Point bands: 0, up to 30, above 30.
					Assert.Equal(new uint[] { 4, 2, 3 }, new uint[] { cells["B3"].StyleIndex, cells["C2"].StyleIndex, cells["D3"].StyleIndex });
				}
			}
		}
	}
}
