/*
 * Checks the overview job, which fills a PowerPoint deck with group-wide figures and one slide per
 * BU, using either the built-in deck or a template found in the working folder. SlideTexts reads a
 * deck back with the Open XML SDK, turning each slide into the text of its paragraphs in
 * presentation order. The tests then look for placeholder values filled in, chart point counts and
 * table rows. The last test calls GlobalReportGenerator directly to check deltas against a
 * week-earlier snapshot and the values shown when nothing is counted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using JalleRio.Model;
using JalleRio.template;
using PingCastle.Data;
using PingCastle.Healthcheck;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using static JalleRio.Tests.Reports;

namespace JalleRio.Tests
{
	public class OverviewTests
	{
		/// <summary>
		/// The text of each slide in deck order, runs joined within a paragraph.
		/// </summary>
		private static List<List<string>> SlideTexts(Stream deck)
		{
			// The deck is opened read-only. Slide order comes from SlideIdList, whose relationship
			// ids are resolved to slide parts, not from the order of the parts in the package.
			using (PresentationDocument document = PresentationDocument.Open(deck, false))
			{
				PresentationPart presentation = document.PresentationPart;
				return presentation.Presentation.SlideIdList.Elements<SlideId>()
					.Select(id => ((SlidePart)presentation.GetPartById(id.RelationshipId)).Slide.Descendants<A.Paragraph>().Select(p => p.InnerText).ToList())
					.ToList();
			}
		}

		[Fact]
		public void ExportedTemplateIsTheBuiltInDeck()
		{
			using (WorkFolder folder = new WorkFolder())
			{
				// The exported template must equal the embedded resource byte for byte.
				Assert.True(new Tasks().GroupOverviewTemplateTask());
				using (Stream resource = TemplateManager.LoadPowerpointTemplate())
				using (MemoryStream expected = new MemoryStream())
				{
					resource.CopyTo(expected);
					Assert.Equal(expected.ToArray(), File.ReadAllBytes("ad_gc_overview_template.pptx"));
				}
			}
		}

		[Fact]
		public void OverviewJobFillsTheDeckWithOneSlidePerBU()
		{
			using (WorkFolder folder = new WorkFolder())
			{
				// The map places five domains in three BUs: HQ has corp and old (in exception),
				// Partners has partner and lab, and Legacy has legacy.
				Xlsx.Write("ad_gc_entitymap.xlsx",
					("Domains", new[] { new object[] { "BU", "Entity", "Domain", "Status" }, new object[] { "HQ", "IT", "corp.example.com", "1-Active" }, new object[] { "HQ", "IT", "old.example.net", "3-Exception" }, new object[] { "Partners", "Desk", "partner.example.org", "1-Active" }, new object[] { "Partners", "Lab", "lab.example.org", "1-Active" }, new object[] { "Legacy", "NT", "legacy.example.net", "1-Active" } }),
					("Migrations", new[] { new object[] { "Source Domain", "Target Domain" } }),
					("Exceptions", new[] { new object[] { "Domain", "Rule" } }));
				Tasks tasks = new Tasks { XmlDirectory = WorkFolder.Reports, FilterReportDate = new DateTime(2026, 12, 10) };
				Assert.True(tasks.GroupOverviewTask());
				List<List<string>> slides;
				using (Stream deck = File.OpenRead("ad_gc_overview.pptx"))
					slides = SlideTexts(deck);
				// Four fixed slides are followed by one per BU, and the BU slides come sorted by
				// name, not in map order.
				Assert.Equal(7, slides.Count);
				// corp and partner audited, old in exception, lab and legacy without report; a week earlier the same.
				Assert.Contains("Domains: 5 (+0 since 2026-12-3)", slides[0]);
				// Worked figures: 2 audited out of 5 is 40%, and adding old's exception gives 3
				// out of 5, or 60%.
				Assert.Contains("Audit coverage: 40% (+0%)", slides[0]);
				Assert.Contains("Coverage with exceptions: 60% (+0%)", slides[0]);
				// One domain out of five is audited within the week now, against none a week
				// earlier, hence +20%.
				Assert.Contains("Audited in the last week: 20% (+20%)", slides[0]);
				Assert.Contains("Updated on 2026-12-10", slides[1]);
				Assert.Equal(new[] { "BU: HQ", "BU: Legacy", "BU: Partners" }, slides.Skip(4).Select(s => s[0]));
				// The BU charts hold one point per BU, and say so.
				using (PresentationDocument document = PresentationDocument.Open("ad_gc_overview.pptx", false))
				{
					foreach (ChartPart chart in document.PresentationPart.SlideParts.SelectMany(p => p.ChartParts).Where(c => c.ChartSpace.Descendants<C.BarChartSeries>().Count() > 1))
					{
						// Counts inside series titles are skipped, so only the category and value
						// point counts have to equal the three BUs.
						Assert.All(chart.ChartSpace.Descendants<C.PointCount>().Where(c => !(c.Parent.Parent.Parent is C.SeriesText)), c => Assert.Equal(3U, c.Val.Value));
					}
				}
				// Table rows: domain, entity, audited, score, safe, unsafe, migration trusts, status, last report.
				string hq = string.Join("|", slides[4]);
				Assert.Contains("|old.example.net|IT|Exception|0|1|1|0|Exception|", hq);
				Assert.Contains("|corp.example.com|IT|Yes|25|2|1|0|On time|", hq);
				string partners = string.Join("|", slides[6]);
				// lab has no report: it shows audited No, score 100, no trusts, last report N/A
				// and a _No Audit marker.
				Assert.Contains("|lab.example.org|Lab|No|100|0|0|0|N/A|_No Audit|", partners);
				Assert.Contains("|partner.example.org|Desk|Yes|10|1|1|0|Overdue|", partners);
				// No Replace placeholder may remain in the filled BU slides.
				Assert.DoesNotContain("Replace", hq + partners);

				// A template in the working folder replaces the built-in deck.
				Assert.True(tasks.GroupOverviewTemplateTask());
				// The document is opened for editing, and disposing it saves the changed title
				// back to the file.
				using (PresentationDocument template = PresentationDocument.Open("ad_gc_overview_template.pptx", true))
				{
					A.Text title = template.PresentationPart.SlideParts.SelectMany(s => s.Slide.Descendants<A.Text>()).First(t => t.Text == "Active Directory security - group overview");
					// ReplaceUpdateDate inside the user's own text is still substituted, which
					// shows that the job used this file rather than the resource.
					title.Text = "Our own deck on ReplaceUpdateDate";
				}
				// A fresh Tasks instance, so nothing from the first run is reused.
				Assert.True(new Tasks { XmlDirectory = WorkFolder.Reports, FilterReportDate = new DateTime(2026, 12, 10) }.GroupOverviewTask());
				using (Stream deck = File.OpenRead("ad_gc_overview.pptx"))
					Assert.Equal("Our own deck on 2026-12-10", SlideTexts(deck)[0][0]);
			}
		}

		[Fact]
		public void PlaceholdersShowFullCoverageWhenNothingIsCountedAndSignedDeltas()
		{
			DateTime date = new DateTime(2026, 6, 30);
			BasicDomainConfiguration empty = new BasicDomainConfiguration { Entities = new OwnerInformationReferences(), Migrations = new List<MigrationDetail>(), Exceptions = new List<ExceptionDetail>() };
			BasicDomainConfiguration two = new BasicDomainConfiguration
			{
				Entities = new OwnerInformationReferences
				{
					new EntityMapDetail { BU = "B", Entity = "E", Domain = DomainKey.Create("a.test", null) },
					new EntityMapDetail { BU = "B", Entity = "E", Domain = DomainKey.Create("b.test", null) },
				},
				Migrations = new List<MigrationDetail>(),
				Exceptions = new List<ExceptionDetail>(),
			};
			// a.test's report is one day old, has a 40 score and carries one privileged-accounts
			// rule worth 40 points.
			HealthcheckData report = Report("a.test", null, date.AddDays(-1), 40);
			report.Trusts.Add(Trust("t.test", null, 3, 4));
			report.RiskRules.Add(Rule("P-Other", 40, PingCastle.Rules.RiskRuleCategory.PrivilegedAccounts));
			PingCastleReportCollection<HealthcheckData> reports = new PingCastleReportCollection<HealthcheckData>();
			reports.Add(report);
			// now has an empty map and no reports. before has two mapped domains, one of them with
			// a report, loaded a week earlier.
			DomainsInformationAndStatistics now = new DomainsInformationAndStatistics(empty);
			now.LoadReports(new PingCastleReportCollection<HealthcheckData>(), date);
			DomainsInformationAndStatistics before = new DomainsInformationAndStatistics(two);
			before.LoadReports(reports, date.AddDays(-7));
			using (MemoryStream deck = new MemoryStream())
			{
				new GlobalReportGenerator(date, date.AddDays(-7), now, before).GeneratePresentation(deck, null);
				// GeneratePresentation writes into the stream, so it must be rewound before it is
				// read back.
				deck.Position = 0;
				List<List<string>> slides = SlideTexts(deck);
				// The deck has five slides: the four fixed ones plus a single detail slide kept
				// even though there is no BU.
				Assert.Equal(5, slides.Count);
				// Zero domains now minus two then gives -2, and the date in the text is that of
				// the earlier snapshot.
				Assert.Contains("Domains: 0 (-2 since 2026-06-23)", slides[0]);
				// Nothing to count gives 100% now; a week earlier one of two domains was audited.
				Assert.Contains("Audit coverage: 100% (+50%)", slides[0]);
				// With no trust at all the share is 100% now, and +0% means the earlier figure was
				// 100% as well.
				Assert.Contains("Trusts with SID filtering: 100% (+0%)", slides[0]);
				// These deltas are plain counts and scores: one audited domain fewer, and an
				// average that falls from 40 to 0.
				Assert.Contains("Audited domains: -1", slides[0]);
				Assert.Contains("Average score evolution: -40", slides[0]);
				// With no BU the detail slide keeps its placeholders.
				Assert.Equal("BU: ReplaceBUName", slides[4][0]);
			}
		}
	}
}
