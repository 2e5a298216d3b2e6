/*
 * Fills a pptx report from a template, using tags in each slide's speaker notes to choose which
 * charts, placeholder words and tables get current figures from ReportData, with evolutions
 * computed against ReferenceData. GeneratePresentation copies the template (a file, a given
 * stream, or the one TemplateManager supplies) into memory, walks the template's slides through
 * UpdateTheSlideIfNeeded, and writes the saved package to the report stream. Each chart update
 * first replaces the chart's embedded workbook with data written by
 * GlobalReportGeneratorChartHelper. It then rewrites the chart's own cached categories, values,
 * point counts and cell formulas to match that workbook. The BU detail slide is cloned once per
 * extra BU statistic, and its table gets one row per domain.
 */
using System;
using System.IO;

using System.Linq;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Presentation;
using A = DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using PingCastle;
using JalleRio.Model;
using System.Diagnostics;
using JalleRio.OfficeUtil;
using JalleRio.template;

namespace JalleRio
{
    /// <summary>
    /// Each instance works on the statistics it was given. Several methods sort
    /// ReportData.BUStatistics in place, so the caller's list is reordered once generation has run.
    /// </summary>
    public class GlobalReportGenerator
    {
        /// <summary>
        /// Public, static and writable, so a change applies to every instance. UpdateBUDomainTable
        /// uses Step + 1 days as the limit past which a last report counts as overdue.
        /// </summary>
        public static int Step = 7;

        /// <summary>
        /// Current statistics: GlobalStatistic feeds the global slide, and BUStatistics feeds the
        /// per-BU charts, slides and tables.
        /// </summary>
        public DomainsInformationAndStatistics ReportData { get; set; }
        /// <summary>
        /// Earlier statistics, read only to compute the Evol placeholders on the global and BU
        /// slides.
        /// </summary>
        public DomainsInformationAndStatistics ReferenceData { get; set; }

        /// <summary>
        /// Printed in place of ReplaceUpdateDate and compared with each domain's last report date.
        /// </summary>
        public DateTime ReportDate { get; set; }
        /// <summary>
        /// Printed in place of EvolDate on the global KPI slide.
        /// </summary>
        public DateTime ReferenceDate { get; set; }

        /// <summary>
        /// Stores the arguments as given, with BUEntityData becoming ReportData. Nothing is checked
        /// here; ReferenceData is read only when an evolution placeholder is met.
        /// </summary>
        public GlobalReportGenerator(DateTime ReportDate, DateTime ReferenceDate, DomainsInformationAndStatistics BUEntityData, DomainsInformationAndStatistics ReferenceData)
        {
            ReportData = BUEntityData;
            this.ReferenceData = ReferenceData;
            this.ReportDate = ReportDate;
            this.ReferenceDate = ReferenceDate;
        }

        /// <summary>
        /// Writes the report to a file, using templateFile when one is given and the template from
        /// TemplateManager otherwise.
        /// </summary>
        public void GeneratePresentation(string reportfile, string templateFile)
        {
            // FileMode.Create makes or truncates the report file before the template is opened, so
            // a template that cannot be read leaves an empty report file behind.
            using (FileStream fs = new FileStream(reportfile, FileMode.Create, FileAccess.ReadWrite))
            {
                // A null or empty templateFile selects the template from TemplateManager.
                if (!string.IsNullOrEmpty(templateFile))
                {
                    Trace.WriteLine("Loading " + templateFile);
                    using (Stream template = File.OpenRead(templateFile))
                    {
                        GeneratePresentation(fs, template);
                    }
                }
                else
                {
                    GeneratePresentation(fs, null);
                }
            }
        }

        /// <summary>
        /// Does the work on streams: the template goes into a MemoryStream, the slides are
        /// processed there, and the saved bytes are written to report. report only needs to be
        /// writable, and its position is not changed first.
        /// </summary>
        public void GeneratePresentation(Stream report, Stream template)
        {
            Trace.WriteLine("Generating Presentation");
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The template is copied into memory because PresentationDocument.Open with
                // editing enabled needs a stream it can write and seek, while the template is only
                // read. The buffer is sized from Length, so the template stream must support
                // Length.
                if (template != null)
                {
                    byte[] templateArray = new byte[template.Length];
                    template.Read(templateArray, 0, (int)template.Length);
                    memoryStream.Write(templateArray, 0, (int)template.Length);
                }
                else
                {
                    Trace.WriteLine("Loading template from memory");

                    // Used when no template stream is given; the resource stream is disposed as
                    // soon as it has been copied.
                    using (Stream templateFromResource = TemplateManager.LoadPowerpointTemplate())
                    {
                        byte[] templateArray = new byte[templateFromResource.Length];
                        templateFromResource.Read(templateArray, 0, (int)templateFromResource.Length);
                        memoryStream.Write(templateArray, 0, (int)templateFromResource.Length);
                    }
                }

                Trace.WriteLine("Opening template");
                // Disposing the document at the end of this block saves every change back into
                // memoryStream. The copy to report below depends on that, so it must stay after
                // this block.
                using (PresentationDocument presentationDocument =
                PresentationDocument.Open(memoryStream, true))
                {
                    PresentationPart presentationPart = presentationDocument.PresentationPart;

                    // PrepareSlideByBU appends filled clones of the "#KPIBUDetail#" slide, notes
                    // and tag included. The enumeration of the live list would reach them and
                    // clone them again, so the slides of the template are listed first.
                    foreach (SlideId slide in presentationPart.Presentation.SlideIdList.ToList())
                    {
                        Trace.WriteLine("Iterating to slide " + slide.Id);
                        string relId = slide.RelationshipId;
                        var part = (SlidePart)presentationPart.GetPartById(relId);
                        if (part != null)
                        {
                            UpdateTheSlideIfNeeded(presentationPart, part);
                        }
                    }
                }

                Trace.WriteLine("Saving pptx");
                // Rewinds so the whole saved package, from its first byte, is read back out of
                // memory.
                memoryStream.Seek(0L, SeekOrigin.Begin);
                byte[] bytesInStream = new byte[memoryStream.Length];
                memoryStream.Read(bytesInStream, 0, (int)memoryStream.Length);
                // The package is written in one call, starting at report's current position.
                report.Write(bytesInStream, 0, bytesInStream.Length);
                memoryStream.Close();
                Trace.WriteLine("Done");
            }
        }
        /// <summary>
        /// Picks the handler for one slide from its notes text. Chart and text slides are updated
        /// in place. A BU detail slide is expanded into one slide per BU.
        /// </summary>
        private void UpdateTheSlideIfNeeded(PresentationPart presentationPart, SlidePart slide)
        {
            Trace.WriteLine("Checking if slide has note");
            // Only the first notes part is read; a slide without notes is left unchanged.
            var notes = slide.GetPartsOfType<NotesSlidePart>().FirstOrDefault();
            if (notes != null)
            {
                Trace.WriteLine("Note found, checking for action");
                string innerText = notes.NotesSlide.InnerText;
                // Tags are searched anywhere in the notes text and tested in this order, and the
                // first one found wins. A note holding both #GlobalKPI# and #KPIRiskScore# only
                // gets the GlobalKPI handling.
                if (!String.IsNullOrEmpty(innerText) && innerText.Contains("#GlobalKPI#"))
                {
                    Trace.WriteLine("GlobalKPI");
                    UpdateTheSlideGlobalKPI(slide);
                    UpdateDataSlide(slide);
                }
                else if (!String.IsNullOrEmpty(innerText) && innerText.Contains("#KPIAuditDeployment#"))
                {
                    Trace.WriteLine("KPIAuditDeployment");
                    UpdateTheSlideDeploymentKPI(slide);
                    UpdateDataSlide(slide);
                }
                else if (!String.IsNullOrEmpty(innerText) && innerText.Contains("#KPISIDFiltering#"))
                {
                    Trace.WriteLine("KPISIDFiltering");
                    UpdateTheSlideSIDFiltering(slide);
                    UpdateDataSlide(slide);
                }
                else if (!String.IsNullOrEmpty(innerText) && innerText.Contains("#KPIRiskScore#"))
                {
                    Trace.WriteLine("KPIRiskScore");
                    UpdateTheSlideScore(slide);
                    UpdateDataSlide(slide);
                }
                else if (!String.IsNullOrEmpty(innerText) && innerText.Contains("#KPIBUDetail#"))
                {
                    // There is no UpdateDataSlide call here because UpdateTheBUSlide makes it for
                    // the template slide and for every clone.
                    Trace.WriteLine("KPIBUDetail");
                    PrepareSlideByBU(presentationPart, slide);
                }
            }
        }

        /// <summary>
        /// Updates the global KPI slide from ReportData.GlobalStatistic. In each chart part, the
        /// first bar chart is refreshed as a single score bar and a doughnut chart as the audit or
        /// SID filtering breakdown. Then every placeholder word in the slide text is replaced.
        /// </summary>
        private void UpdateTheSlideGlobalKPI(SlidePart slide)
        {
            if (slide.ChartParts != null)
                foreach (ChartPart part in slide.ChartParts)
                {
                    DocumentFormat.OpenXml.Drawing.Charts.ChartSpace rootElement = part.ChartSpace;
                    // First() throws if a chart part has no chart element, so every chart on a
                    // tagged slide must carry one.
                    DocumentFormat.OpenXml.Drawing.Charts.Chart chart = rootElement.Elements<DocumentFormat.OpenXml.Drawing.Charts.Chart>().First();

                    // Update the bar char if present
                    DocumentFormat.OpenXml.Drawing.Charts.BarChart bc = chart.Descendants<DocumentFormat.OpenXml.Drawing.Charts.BarChart>().FirstOrDefault();
                    if (bc != null)
                    {
                        DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData cad = chart.Descendants<DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData>().FirstOrDefault();
                        // GlobalStatistic is passed where a BUStatistics is expected, so the
                        // global figures are drawn the same way as a single BU.
                        UpdateBarChartBUScore(bc, cad, part.EmbeddedPackagePart, ReportData.GlobalStatistic);
                    }

                    // Update the doughnut chart if present
                    DocumentFormat.OpenXml.Drawing.Charts.DoughnutChart dc = chart.Descendants<DocumentFormat.OpenXml.Drawing.Charts.DoughnutChart>().FirstOrDefault();
                    if (dc != null)
                    {
                        DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData cad = dc.Descendants<DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData>().FirstOrDefault();
                        // The doughnut's category labels select its kind. A label containing
                        // "Audited" means the audit breakdown, and a label exactly equal to
                        // "Activated" means the SID filtering one. If both match, both run, and
                        // the later one's workbook replaces the earlier.
                        if (cad.Descendants<NumericValue>().FirstOrDefault(x => x.Text.Contains("Audited")) != null)
                        {
                            UpdateDoughnutChartAuditScore(dc, part.EmbeddedPackagePart, ReportData.GlobalStatistic);
                        }
                        if (cad.Descendants<NumericValue>().FirstOrDefault(x => x.Text == "Activated") != null)
                        {
                            UpdateDoughnutChartSIDFiltering(dc, part.EmbeddedPackagePart, ReportData.GlobalStatistic);
                        }

                    }
                }

            // update slides
            foreach (var paragraph in slide.Slide.Descendants<A.Paragraph>())
            {
                // Placeholders are matched inside a single run only, so a word split over two runs
                // by formatting stays in the slide. The checks run one after another on the
                // updated text, so one run can hold several placeholders and each is replaced.
                foreach (var t in paragraph.Elements<Run>())
                {
                    if (t.Text.InnerText.Contains("ReplacePctCoverage"))
                    {
                        // Share of audited domains among audited, not audited and exception
                        // domains, rounded. With 6 audited, 3 not audited and 1 exception this is
                        // 60 of 100, shown as "60%". With no domain counted the result is 100%,
                        // which also avoids dividing by zero.
                        int pctCoverage = 0;
                        if (ReportData.GlobalStatistic.DomainAudited + ReportData.GlobalStatistic.DomainNotAudited + ReportData.GlobalStatistic.DomainDerogation == 0)
                            pctCoverage = 100;
                        else
                            pctCoverage = (int)Math.Round(100.0 * ReportData.GlobalStatistic.DomainAudited / (ReportData.GlobalStatistic.DomainAudited + ReportData.GlobalStatistic.DomainNotAudited + ReportData.GlobalStatistic.DomainDerogation));
                        t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("ReplacePctCoverage", (pctCoverage.ToString() + "%")));
                    }
                    if (t.Text.InnerText.Contains("ReplacePctDerogCoverage"))
                    {
                        // Audited plus exception domains over the same total: 6 audited, 3 not
                        // audited and 1 exception give 7 of 10, shown as "70%".
                        int pctCoverage = 0;
                        if (ReportData.GlobalStatistic.DomainAudited + ReportData.GlobalStatistic.DomainNotAudited + ReportData.GlobalStatistic.DomainDerogation == 0)
                            pctCoverage = 100;
                        else
                            pctCoverage = (int)Math.Round(100.0 * (ReportData.GlobalStatistic.DomainAudited + ReportData.GlobalStatistic.DomainDerogation) / (ReportData.GlobalStatistic.DomainAudited + ReportData.GlobalStatistic.DomainNotAudited + ReportData.GlobalStatistic.DomainDerogation));
                        t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("ReplacePctDerogCoverage", (pctCoverage.ToString() + "%")));
                    }
                    if (t.Text.InnerText.Contains("ReplacePctAudit1Week"))
                    {
                        // Domains received in one week over the audited, not audited and exception
                        // total. 4 of 10 gives "40%", and an empty total gives 100%.
                        int pct = 0;
                        if (ReportData.GlobalStatistic.DomainAudited + ReportData.GlobalStatistic.DomainNotAudited + ReportData.GlobalStatistic.DomainDerogation == 0)
                            pct = 100;
                        else
                            pct = (int)Math.Round(100.0 * ReportData.GlobalStatistic.DomainReceivedInOneWeek / (ReportData.GlobalStatistic.DomainAudited + ReportData.GlobalStatistic.DomainNotAudited + ReportData.GlobalStatistic.DomainDerogation));
                        t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("ReplacePctAudit1Week", pct.ToString() + "%"));
                    }
                    if (t.Text.InnerText.Contains("ReplacePctSID"))
                    {
                        // Share of safe trusts among safe, unsafe and migration trusts. 3 safe, 1
                        // unsafe and 0 migration give round(75.0), shown as "75%"; with no trust
                        // at all the result is 100%.
                        int pctCoverage = 0;
                        if (ReportData.GlobalStatistic.TrustSafe + ReportData.GlobalStatistic.TrustUnsafe + ReportData.GlobalStatistic.TrustMigration == 0)
                            pctCoverage = 100;
                        else
                            pctCoverage = (int)Math.Round(100.0 * ReportData.GlobalStatistic.TrustSafe / (ReportData.GlobalStatistic.TrustSafe + ReportData.GlobalStatistic.TrustUnsafe + ReportData.GlobalStatistic.TrustMigration));
                        t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("ReplacePctSID", (pctCoverage.ToString() + "%")));
                    }
                    if (t.Text.InnerText.Contains("EvolDate"))
                    {
                        // The pattern pads the month to two digits but not the day, and the date
                        // is formatted with the current culture.
                        t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("EvolDate", ReferenceDate.ToString("yyyy-MM-d")));
                    }
                    if (t.Text.InnerText.Contains("TotalDomains"))
                    {
                        // Total domain count, printed with no sign or percent.
                        t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("TotalDomains", ReportData.GlobalStatistic.DomainsCount.ToString()));
                    }
                    if (t.Text.InnerText.Contains("EvolDomain"))
                    {
                        // The "+0;-#" pattern puts a plus before positive numbers and zero, and a
                        // minus before negative ones. 12 domains now against 9 before gives "+3",
                        // 9 against 12 gives "-3", and no change gives "+0".
                        int evolution = ReportData.GlobalStatistic.DomainsCount - ReferenceData.GlobalStatistic.DomainsCount;
                        t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("EvolDomain", evolution.ToString("+0;-#")));
                    }
                    if (t.Text.InnerText.Contains("EvolAuditedDomain"))
                    {
                        // Same signed format, applied to the change in audited domains.
                        int evolution = ReportData.GlobalStatistic.DomainAudited - ReferenceData.GlobalStatistic.DomainAudited;
                        t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("EvolAuditedDomain", evolution.ToString("+0;-#")));
                    }
                    if (t.Text.InnerText.Contains("EvolPctCoverage"))
                    {
                        // Unlike ReplacePctCoverage, both percentages here use integer division
                        // and so are truncated before subtracting. 2 of 3 audited now gives 66 and
                        // 1 of 2 before gives 50, shown as "+16%". An empty total counts as 100 on
                        // either side.
                        int current;
                        if (ReportData.GlobalStatistic.DomainAudited + ReportData.GlobalStatistic.DomainNotAudited + ReportData.GlobalStatistic.DomainDerogation == 0)
                            current = 100;
                        else
                            current = 100 * ReportData.GlobalStatistic.DomainAudited / (ReportData.GlobalStatistic.DomainAudited + ReportData.GlobalStatistic.DomainNotAudited + ReportData.GlobalStatistic.DomainDerogation);
                        int past;
                        if (ReferenceData.GlobalStatistic.DomainAudited + ReferenceData.GlobalStatistic.DomainNotAudited + ReferenceData.GlobalStatistic.DomainDerogation == 0)
                            past = 100;
                        else
                            past = 100 * ReferenceData.GlobalStatistic.DomainAudited / (ReferenceData.GlobalStatistic.DomainAudited + ReferenceData.GlobalStatistic.DomainNotAudited + ReferenceData.GlobalStatistic.DomainDerogation);
                        int delta = (int)Math.Round((double)current - past);

                        t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("EvolPctCoverage", (delta.ToString("+0;-#") + "%")));
                    }
                    if (t.Text.InnerText.Contains("EvolPctDerogCoverage"))
                    {
                        // Same truncated difference, counting exception domains as covered: 3 of 4
                        // now (75) against 1 of 2 before (50) gives "+25%".
                        int current;
                        if (ReportData.GlobalStatistic.DomainAudited + ReportData.GlobalStatistic.DomainNotAudited + ReportData.GlobalStatistic.DomainDerogation == 0)
                            current = 100;
                        else
                            current = 100 * (ReportData.GlobalStatistic.DomainAudited + ReportData.GlobalStatistic.DomainDerogation) / (ReportData.GlobalStatistic.DomainAudited + ReportData.GlobalStatistic.DomainNotAudited + ReportData.GlobalStatistic.DomainDerogation);
                        int past;
                        if (ReferenceData.GlobalStatistic.DomainAudited + ReferenceData.GlobalStatistic.DomainNotAudited + ReferenceData.GlobalStatistic.DomainDerogation == 0)
                            past = 100;
                        else
                            past = 100 * (ReferenceData.GlobalStatistic.DomainAudited + ReferenceData.GlobalStatistic.DomainDerogation) / (ReferenceData.GlobalStatistic.DomainAudited + ReferenceData.GlobalStatistic.DomainNotAudited + ReferenceData.GlobalStatistic.DomainDerogation);
                        int delta = (int)Math.Round((double)current - past);

                        t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("EvolPctDerogCoverage", (delta.ToString("+0;-#") + "%")));
                    }
                    // AverageScore is an int, so the change is shown whole and signed: a drop from
                    // 40 to 35 gives "-5".
                    if (t.Text.InnerText.Contains("EvolRisk"))
                    {
                        int evolution = ReportData.GlobalStatistic.AverageScore - ReferenceData.GlobalStatistic.AverageScore;
                        t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("EvolRisk", evolution.ToString("+0;-#")));
                    }
                    if (t.Text.InnerText.Contains("EvolSID"))
                    {
                        // Truncated share of safe trusts now minus the same share in
                        // ReferenceData, with 100 for a side that has no trusts. 1 of 3 now (33)
                        // against 0 of 2 before (0) gives "+33%".
                        int current;
                        if (ReportData.GlobalStatistic.TrustSafe + ReportData.GlobalStatistic.TrustUnsafe + ReportData.GlobalStatistic.TrustMigration == 0)
                            current = 100;
                        else
                            current = 100 * ReportData.GlobalStatistic.TrustSafe / (ReportData.GlobalStatistic.TrustSafe + ReportData.GlobalStatistic.TrustUnsafe + ReportData.GlobalStatistic.TrustMigration);
                        int past;
                        if (ReferenceData.GlobalStatistic.TrustSafe + ReferenceData.GlobalStatistic.TrustUnsafe + ReferenceData.GlobalStatistic.TrustMigration == 0)
                            past = 100;
                        else
                            past = 100 * ReferenceData.GlobalStatistic.TrustSafe / (ReferenceData.GlobalStatistic.TrustSafe + ReferenceData.GlobalStatistic.TrustUnsafe + ReferenceData.GlobalStatistic.TrustMigration);
                        int delta = (int)Math.Round((double)current - past);

                        t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("EvolSID", (delta.ToString("+0;-#") + "%")));
                    }
                    if (t.Text.InnerText.Contains("EvolAutomationPct"))
                    {
                        // Truncated share of domains received in one week, current minus
                        // reference. With 5 of 10 now and 3 of 10 before it shows "+20%".
                        int current;
                        if (ReportData.GlobalStatistic.DomainAudited + ReportData.GlobalStatistic.DomainNotAudited + ReportData.GlobalStatistic.DomainDerogation == 0)
                            current = 100;
                        else
                            current = 100 * ReportData.GlobalStatistic.DomainReceivedInOneWeek / (ReportData.GlobalStatistic.DomainAudited + ReportData.GlobalStatistic.DomainNotAudited + ReportData.GlobalStatistic.DomainDerogation);
                        int past;
                        if (ReferenceData.GlobalStatistic.DomainAudited + ReferenceData.GlobalStatistic.DomainNotAudited + ReferenceData.GlobalStatistic.DomainDerogation == 0)
                            past = 100;
                        else
                            past = 100 * ReferenceData.GlobalStatistic.DomainReceivedInOneWeek / (ReferenceData.GlobalStatistic.DomainAudited + ReferenceData.GlobalStatistic.DomainNotAudited + ReferenceData.GlobalStatistic.DomainDerogation);
                        int delta = (int)Math.Round((double)current - past);
                        t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("EvolAutomationPct", delta.ToString("+0;-#") + "%"));
                    }
                }
            }

        }

        /// <summary>
        /// Puts ReportDate in place of every ReplaceUpdateDate word, run by run, using the same
        /// date pattern as EvolDate. Each slide handler calls it after its own replacements.
        /// </summary>
        private void UpdateDataSlide(SlidePart slide)
        {
            foreach (var paragraph in slide.Slide.Descendants<A.Paragraph>())
            {
                foreach (var t in paragraph.Elements<Run>())
                {
                    // As with the other placeholders, only a word lying whole inside one run is
                    // found.
                    if (t.Text.InnerText.Contains("ReplaceUpdateDate"))
                    {
                        t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("ReplaceUpdateDate", ReportDate.ToString("yyyy-MM-d")));
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the first bar chart of each chart part with the per-BU audit deployment
        /// breakdown; a chart part with no bar chart is skipped.
        /// </summary>
        private void UpdateTheSlideDeploymentKPI(SlidePart slide)
        {
            if (slide.ChartParts != null)
                foreach (ChartPart part in slide.ChartParts)
                {
                    DocumentFormat.OpenXml.Drawing.Charts.ChartSpace rootElement = part.ChartSpace;
                    DocumentFormat.OpenXml.Drawing.Charts.Chart chart = rootElement.Elements<DocumentFormat.OpenXml.Drawing.Charts.Chart>().First();

                    // Update the bar char if present
                    DocumentFormat.OpenXml.Drawing.Charts.BarChart bc = chart.Descendants<DocumentFormat.OpenXml.Drawing.Charts.BarChart>().FirstOrDefault();
                    if (bc != null)
                    {
                        DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData cad = chart.Descendants<DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData>().FirstOrDefault();
                        UpdateBarChartDeploymentKPI(bc, cad, part.EmbeddedPackagePart);
                    }
                }
        }

        /// <summary>
        /// Same pattern as the deployment slide, for the per-BU trust breakdown.
        /// </summary>
        private void UpdateTheSlideSIDFiltering(SlidePart slide)
        {
            if (slide.ChartParts != null)
                foreach (ChartPart part in slide.ChartParts)
                {
                    DocumentFormat.OpenXml.Drawing.Charts.ChartSpace rootElement = part.ChartSpace;
                    DocumentFormat.OpenXml.Drawing.Charts.Chart chart = rootElement.Elements<DocumentFormat.OpenXml.Drawing.Charts.Chart>().First();

                    // Update the bar char if present
                    DocumentFormat.OpenXml.Drawing.Charts.BarChart bc = chart.Descendants<DocumentFormat.OpenXml.Drawing.Charts.BarChart>().FirstOrDefault();
                    if (bc != null)
                    {
                        DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData cad = chart.Descendants<DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData>().FirstOrDefault();
                        UpdateBarChartSIDFiltering(bc, cad, part.EmbeddedPackagePart);
                    }
                }
        }

        /// <summary>
        /// Same pattern as the deployment slide, for the per-BU average score bars.
        /// </summary>
        private void UpdateTheSlideScore(SlidePart slide)
        {
            if (slide.ChartParts != null)
                foreach (ChartPart part in slide.ChartParts)
                {
                    DocumentFormat.OpenXml.Drawing.Charts.ChartSpace rootElement = part.ChartSpace;
                    DocumentFormat.OpenXml.Drawing.Charts.Chart chart = rootElement.Elements<DocumentFormat.OpenXml.Drawing.Charts.Chart>().First();

                    // Update the bar char if present
                    DocumentFormat.OpenXml.Drawing.Charts.BarChart bc = chart.Descendants<DocumentFormat.OpenXml.Drawing.Charts.BarChart>().FirstOrDefault();
                    if (bc != null)
                    {
                        DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData cad = chart.Descendants<DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData>().FirstOrDefault();
                        UpdateBarChartScore(bc, cad, part.EmbeddedPackagePart);
                    }
                }
        }

        /// <summary>
        /// Turns the one template slide tagged #KPIBUDetail# into one slide per entry of
        /// ReportData.BUStatistics. Clones go to the end of the presentation in sorted order from
        /// the second entry on. The first entry fills the template slide in its original place.
        /// </summary>
        private void PrepareSlideByBU(PresentationPart presentationPart, SlidePart slide)
        {
            // Sorts the list in place by the comparison BUStatistics defines. The bar chart
            // methods re-sort the same list by other keys, so this order only holds while this
            // slide group is built.
            ReportData.BUStatistics.Sort();
            for (int i = 1; i < ReportData.BUStatistics.Count; i++)
            {
                Trace.WriteLine("Preparing slide for " + ReportData.BUStatistics[i].BU);
                // Each clone is taken from the template slide while it still holds its
                // placeholders, which is why the template slide is filled last, after the loop.
                // Filling it first would copy the first BU's values into every clone.
                SlidePart newSlide = OpenXmlUtils.CloneSlide(slide);
                OpenXmlUtils.AppendSlide(presentationPart, newSlide);
                UpdateTheBUSlide(newSlide, ReportData.BUStatistics[i], GetReferenceBUStat(ReportData.BUStatistics[i]));
            }
            // With no BU entry the template slide is left as it is, placeholders included.
            if (ReportData.BUStatistics.Count > 0)
                UpdateTheBUSlide(slide, ReportData.BUStatistics[0], GetReferenceBUStat(ReportData.BUStatistics[0]));
        }

        /// <summary>
        /// Linear search of ReferenceData.BUStatistics for the first entry with the same BU value.
        /// Returns null when that BU has no entry in the reference data.
        /// </summary>
        private BUStatistics GetReferenceBUStat(BUStatistics data)
        {
            foreach (BUStatistics old in ReferenceData.BUStatistics)
            {
                if (data.BU == old.BU)
                    return old;
            }
            return null;
        }

        /// <summary>
        /// Fills one BU slide in this order: the bar and doughnut charts from this BU's statistic,
        /// the domain table, the BU name, the evolution words when referenceStatistic exists, and
        /// finally the update date.
        /// </summary>
        private void UpdateTheBUSlide(SlidePart slide, BUStatistics statistic, BUStatistics referenceStatistic)
        {
            if (slide.ChartParts != null)
                foreach (ChartPart part in slide.ChartParts)
                {
                    DocumentFormat.OpenXml.Drawing.Charts.ChartSpace rootElement = part.ChartSpace;
                    DocumentFormat.OpenXml.Drawing.Charts.Chart chart = rootElement.Elements<DocumentFormat.OpenXml.Drawing.Charts.Chart>().First();

                    // Update the bar char if present
                    DocumentFormat.OpenXml.Drawing.Charts.BarChart bc = chart.Descendants<DocumentFormat.OpenXml.Drawing.Charts.BarChart>().FirstOrDefault();
                    if (bc != null)
                    {
                        DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData cad = chart.Descendants<DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData>().FirstOrDefault();
                        UpdateBarChartBUScore(bc, cad, part.EmbeddedPackagePart, statistic);
                    }

                    // Update the doughnut chart if present
                    DocumentFormat.OpenXml.Drawing.Charts.DoughnutChart dc = chart.Descendants<DocumentFormat.OpenXml.Drawing.Charts.DoughnutChart>().FirstOrDefault();
                    if (dc != null)
                    {
                        DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData cad = dc.Descendants<DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData>().FirstOrDefault();
                        if (cad.Descendants<NumericValue>().FirstOrDefault(x => x.Text.Contains("Audited")) != null)
                        {
                            UpdateDoughnutChartAuditScore(dc, part.EmbeddedPackagePart, statistic);
                        }
                        if (cad.Descendants<NumericValue>().FirstOrDefault(x => x.Text == "Activated") != null)
                        {
                            UpdateDoughnutChartSIDFiltering(dc, part.EmbeddedPackagePart, statistic);
                        }

                    }
                }

            // Update the table
            var table = slide.Slide.Descendants<A.Table>().FirstOrDefault();
            // The first table on the slide holds the domain list; UpdateBUDomainTable expects both
            // this table and its template row to exist.
            UpdateBUDomainTable(table, statistic);

            // update slides
            foreach (var paragraph in slide.Slide.Descendants<A.Paragraph>())
            {
                foreach (var t in paragraph.Elements<Run>())
                {
                    if (t.Text.InnerText.Contains("ReplaceBUName"))
                    {
                        t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("ReplaceBUName", statistic.BU));
                    }
                    // Without reference data for this BU the Evol placeholders are not replaced
                    // and stay on the slide as written in the template.
                    if (referenceStatistic != null)
                    {
                        // On BU slides EvolDomain is the change in audited domains, not in total
                        // domains as on the global slide; the signed format is the same.
                        if (t.Text.InnerText.Contains("EvolDomain"))
                        {
                            int evolution = statistic.DomainAudited - referenceStatistic.DomainAudited;
                            t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("EvolDomain", evolution.ToString("+0;-#")));
                        }
                        if (t.Text.InnerText.Contains("EvolRisk"))
                        {
                            int evolution = statistic.AverageScore - referenceStatistic.AverageScore;
                            t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("EvolRisk", evolution.ToString("+0;-#")));
                        }
                        // Here EvolSID is the raw change in safe trust count, with no percent
                        // sign: 4 then 6 gives "+2".
                        if (t.Text.InnerText.Contains("EvolSID"))
                        {
                            int evolution = statistic.TrustSafe - referenceStatistic.TrustSafe;
                            t.Text = new DocumentFormat.OpenXml.Drawing.Text(t.Text.InnerText.Replace("EvolSID", evolution.ToString("+0;-#")));
                        }
                    }
                }
            }
            UpdateDataSlide(slide);
        }

        /// <summary>
        /// Rebuilds the deployment bar chart with one category per BU. The list is sorted and the
        /// helper writes the same rows to a new embedded workbook. The chart's cached categories,
        /// values and cell formulas, which hold the figures it displays, are then rewritten to
        /// match those rows.
        /// </summary>
        private void UpdateBarChartDeploymentKPI(BarChart bc, CategoryAxisData cad, EmbeddedPackagePart embedded)
        {
            // Sorts ReportData.BUStatistics in place. The workbook rows and the chart points below
            // both come from this order, so they line up by index.
            BUStatistics.SortForDomainsMissing(ReportData.BUStatistics);
            MemoryStream stream = new MemoryStream();
            GlobalReportGeneratorChartHelper helper = new GlobalReportGeneratorChartHelper();
            helper.AuditingStat(stream, ReportData.BUStatistics);
            // Rewinds the freshly written stream; FeedData reads it from its current position, and
            // the stream's whole content replaces the embedded workbook.
            stream.Position = 0;
            embedded.FeedData(stream);

            // update the cad
            var categories = cad.Descendants<StringCache>().FirstOrDefault();
            // Old category labels are removed; new ones are appended in the BU loop below.
            categories.RemoveAllChildren<StringPoint>();
            // Points the category reference at column A, rows 2 to Count+1, with row 1 holding
            // headers. 3 BUs give "Feuil1!$A$2:$A$4", and a single BU gives "Feuil1!$A$2". The
            // formula changed is the first one under the bar chart that starts with the column A
            // prefix and does not end in 1.
            bc.Descendants<Formula>().FirstOrDefault(x => x.Text.StartsWith("Feuil1!$A$") && !x.Text.EndsWith("1")).Text = "Feuil1!$A$2" + (ReportData.BUStatistics.Count > 1 ? ":$A$" + (ReportData.BUStatistics.Count + 1) : "");

            NumberingCache nc2 = null;
            NumberingCache nc3 = null;
            NumberingCache nc4 = null;
            NumberingCache nc5 = null;
            NumberingCache nc6 = null;

            // Each series is recognised by its name text. Its cache is kept for the fill loop and
            // emptied of points, and the series is mapped to its workbook column, B to F.
            foreach (var v in bc.Elements<BarChartSeries>())
            {
                string text = v.Descendants<SeriesText>().FirstOrDefault().Descendants<NumericValue>().FirstOrDefault().Text;
                Values values = v.Descendants<Values>().First();
                NumberingCache nc = values.Descendants<NumberingCache>().FirstOrDefault();
                String letter = null;
                switch (text)
                {
                    case "Audited < 1 week":
                        nc2 = nc;
                        nc.RemoveAllChildren<NumericPoint>();
                        letter = "B";
                        break;
                    case "Audited > 1 week & < 1 month":
                        nc3 = nc;
                        nc.RemoveAllChildren<NumericPoint>();
                        letter = "C";
                        break;
                    case "Audited > 1 month":
                        nc4 = nc;
                        nc.RemoveAllChildren<NumericPoint>();
                        letter = "D";
                        break;
                    case "Exception":
                        nc5 = nc;
                        nc.RemoveAllChildren<NumericPoint>();
                        letter = "E";
                        break;
                    case "Not audited":
                        nc6 = nc;
                        nc.RemoveAllChildren<NumericPoint>();
                        letter = "F";
                        break;
                }
                // Rewrites the series value reference to its column, rows 2 to Count+1, skipping a
                // formula that ends in 1, such as a series name cell in row 1. With 3 BUs the
                // "Audited < 1 week" series gets "Feuil1!$B$2:$B$4".
                values.Descendants<Formula>().FirstOrDefault(x => !x.Text.EndsWith("1")).Text = "Feuil1!$" + letter + "$2" + (ReportData.BUStatistics.Count > 1 ? (":$" + letter + "$" + (ReportData.BUStatistics.Count + 1)) : "");

            }

            // Adds one category label per BU at the same index as its values. AddValueToCache
            // needs a cache for any non-zero value, so all five series are expected in the
            // template.
            for (int i = 0; i < ReportData.BUStatistics.Count; i++)
            {
                BUStatistics statistic = ReportData.BUStatistics[i];
                StringPoint sp = new StringPoint() { Index = (uint)i };
                NumericValue nv = new NumericValue();
                nv.Text = statistic.BU;
                sp.Append(nv);
                categories.Append(sp);

                // Only non-zero counts become points. The order of these calls does not matter,
                // because each cache belongs to its own series.
                AddValueToCache(nc4, i, statistic.DomainReceivedButInMoreThanOneMonth); // older than 1 month
                AddValueToCache(nc2, i, statistic.DomainReceivedInOneWeek); // less than 1 week
                AddValueToCache(nc3, i, statistic.DomainReceivedInOneMonth); // less than 1 month
                AddValueToCache(nc5, i, statistic.DomainDerogation); // derog
                AddValueToCache(nc6, i, statistic.DomainNotAudited); // not audited
            }
            // Sets ptCount of the category cache and of each series cache to the BU count, even
            // where zero values left points out.
            SetPointCount(ReportData.BUStatistics.Count, categories, nc2, nc3, nc4, nc5, nc6);

        }

        /// <summary>
        /// Same rebuild as the deployment chart, for trusts: BUs are sorted for trusts, and three
        /// series use columns B to D.
        /// </summary>
        private void UpdateBarChartSIDFiltering(BarChart bc, CategoryAxisData cad, EmbeddedPackagePart embedded)
        {
            BUStatistics.SortForTrusts(ReportData.BUStatistics);
            MemoryStream stream = new MemoryStream();
            GlobalReportGeneratorChartHelper helper = new GlobalReportGeneratorChartHelper();
            helper.SIDFilteringStat(stream, ReportData.BUStatistics);
            stream.Position = 0;
            embedded.FeedData(stream);

            // update the cad
            var categories = cad.Descendants<StringCache>().FirstOrDefault();
            categories.RemoveAllChildren<StringPoint>();
            // Category reference covers rows 2 to Count+1 of column A, as in the deployment chart.
            bc.Descendants<Formula>().FirstOrDefault(x => x.Text.StartsWith("Feuil1!$A$") && !x.Text.EndsWith("1")).Text = "Feuil1!$A$2" + (ReportData.BUStatistics.Count > 1 ? ":$A$" + (ReportData.BUStatistics.Count + 1) : "");


            NumberingCache ncTrustSafe = null;
            NumberingCache ncTrustMigration = null;
            NumberingCache ncTrustUnsafe = null;

            // Series named "SID Filtered trusts", "Trusts on migration" and "Not SID Filtered
            // trusts" map to columns B, C and D.
            foreach (var v in bc.Elements<BarChartSeries>())
            {
                string text = v.Descendants<SeriesText>().FirstOrDefault().Descendants<NumericValue>().FirstOrDefault().Text;
                Values values = v.Descendants<Values>().First();
                NumberingCache nc = values.Descendants<NumberingCache>().FirstOrDefault();
                String letter = null;
                switch (text)
                {
                    case "SID Filtered trusts":
                        ncTrustSafe = nc;
                        nc.RemoveAllChildren<NumericPoint>();
                        letter = "B";
                        break;
                    case "Trusts on migration":
                        ncTrustMigration = nc;
                        nc.RemoveAllChildren<NumericPoint>();
                        letter = "C";
                        break;
                    case "Not SID Filtered trusts":
                        ncTrustUnsafe = nc;
                        nc.RemoveAllChildren<NumericPoint>();
                        letter = "D";
                        break;
                }
                values.Descendants<Formula>().FirstOrDefault(x => !x.Text.EndsWith("1")).Text = "Feuil1!$" + letter + "$2" + (ReportData.BUStatistics.Count > 1 ? ":$" + letter + "$" + (ReportData.BUStatistics.Count + 1) : "");

            }

            // Each BU adds its label and its non-zero trust counts at index i; with 2 BUs every
            // point count becomes 2.
            for (int i = 0; i < ReportData.BUStatistics.Count; i++)
            {
                BUStatistics statistic = ReportData.BUStatistics[i];
                StringPoint sp = new StringPoint() { Index = (uint)i };
                NumericValue nv = new NumericValue();
                nv.Text = statistic.BU;
                sp.Append(nv);
                categories.Append(sp);

                AddValueToCache(ncTrustSafe, i, statistic.TrustSafe); // safe
                AddValueToCache(ncTrustMigration, i, statistic.TrustMigration); // Migration
                AddValueToCache(ncTrustUnsafe, i, statistic.TrustUnsafe); // unsafe
            }
            SetPointCount(ReportData.BUStatistics.Count, categories, ncTrustSafe, ncTrustMigration, ncTrustUnsafe);
        }

        /// <summary>
        /// Rebuilds the score chart. BUs are sorted for score, a Score series and an opposite
        /// series use columns B and C, and the Score series gets one colored data point per BU.
        /// </summary>
        private void UpdateBarChartScore(BarChart bc, CategoryAxisData cad, EmbeddedPackagePart embedded)
        {
            BUStatistics.SortForScore(ReportData.BUStatistics);
            MemoryStream stream = new MemoryStream();
            GlobalReportGeneratorChartHelper helper = new GlobalReportGeneratorChartHelper();
            helper.ScoreStat(stream, ReportData.BUStatistics);
            stream.Position = 0;
            embedded.FeedData(stream);

            // update the cad
            var categories = cad.Descendants<StringCache>().FirstOrDefault();
            categories.RemoveAllChildren<StringPoint>();
            bc.Descendants<Formula>().FirstOrDefault(x => x.Text.StartsWith("Feuil1!$A$") && !x.Text.EndsWith("1")).Text = "Feuil1!$A$2" + (ReportData.BUStatistics.Count > 1 ? ":$A$" + (ReportData.BUStatistics.Count + 1) : "");


            NumberingCache ncScore = null;
            NumberingCache ncOpposite = null;
            BarChartSeries bcsScore = null;
            // bcsScore stays null if no series is named "Score" and is used after this loop, so
            // the template's score chart must have one.
            foreach (var v in bc.Elements<BarChartSeries>())
            {
                string text = v.Descendants<SeriesText>().FirstOrDefault().Descendants<NumericValue>().FirstOrDefault().Text;
                Values values = v.Descendants<Values>().First();
                NumberingCache nc = values.Descendants<NumberingCache>().FirstOrDefault();
                String letter = null;
                switch (text)
                {
                    case "Score":
                        ncScore = nc;
                        nc.RemoveAllChildren<NumericPoint>();
                        letter = "B";
                        bcsScore = v;
                        break;
                    case "opposite":
                        ncOpposite = nc;
                        nc.RemoveAllChildren<NumericPoint>();
                        letter = "C";
                        break;
                }
                values.Descendants<Formula>().FirstOrDefault(x => !x.Text.EndsWith("1")).Text = "Feuil1!$" + letter + "$2" + (ReportData.BUStatistics.Count > 1 ? ":$" + letter + "$" + (ReportData.BUStatistics.Count + 1) : "");

            }
            // remove all data back
            bcsScore.RemoveAllChildren<DataPoint>();
            // Values go to index i for each BU, and the data point gives bar i the fill that
            // matches its score.
            for (int i = 0; i < ReportData.BUStatistics.Count; i++)
            {
                BUStatistics statistic = ReportData.BUStatistics[i];
                StringPoint sp = new StringPoint() { Index = (uint)i };
                NumericValue nv = new NumericValue();
                nv.Text = statistic.BU;
                sp.Append(nv);
                categories.Append(sp);

                // A BU with no audited domain is shown as score 0 and opposite 100 rather than its
                // AverageScore. Score and opposite always add to 100, so score 30 gives opposite
                // 70. A score of 0 adds no Score point, since AddValueToCache skips zeros.
                if (statistic.DomainAudited > 0)
                {
                    AddValueToCache(ncScore, i, statistic.AverageScore);
                    AddValueToCache(ncOpposite, i, 100 - statistic.AverageScore);
                    bcsScore.Append(GenerateDataPoint(i, statistic.AverageScore));
                }
                else
                {
                    AddValueToCache(ncScore, i, 0);
                    AddValueToCache(ncOpposite, i, 100);
                    bcsScore.Append(GenerateDataPoint(i, 0));
                }
            }
            SetPointCount(ReportData.BUStatistics.Count, categories, ncScore, ncOpposite);
        }


        /// <summary>
        /// Updates a doughnut with one BU's trust split. The embedded workbook is replaced first,
        /// then the cached points at idx 0, 1 and 2 get TrustSafe, TrustMigration and TrustUnsafe.
        /// </summary>
        private void UpdateDoughnutChartSIDFiltering(DocumentFormat.OpenXml.Drawing.Charts.DoughnutChart dc, EmbeddedPackagePart embedded, BUStatistics statistic)
        {
            MemoryStream stream = new MemoryStream();
            GlobalReportGeneratorChartHelper helper = new GlobalReportGeneratorChartHelper();
            helper.BUSIDFiltering(stream, statistic);
            stream.Position = 0;
            embedded.FeedData(stream);

            // Only the first series' cache is used. The template must already hold points with idx
            // 0 to 2, because each one is looked up and changed, never created.
            var nc = dc.Elements<PieChartSeries>().FirstOrDefault().Descendants<NumberingCache>().FirstOrDefault();
            NumericPoint np;

            // trust safe
            np = nc.Descendants<NumericPoint>().FirstOrDefault(dp1 => dp1.Index == 0);
            // A zero count removes its point, so that slice is left out. Points are found by their
            // idx attribute, not by position, so removing one does not shift the later lookups.
            if (statistic.TrustSafe == 0)
            {
                nc.RemoveChild(np);
            }
            else
            {
                np.Descendants<NumericValue>().FirstOrDefault().Text = statistic.TrustSafe.ToString();
            }

            // trust Migration

            np = nc.Descendants<NumericPoint>().FirstOrDefault(dp1 => dp1.Index == 1);
            if (statistic.TrustMigration == 0)
            {
                nc.RemoveChild(np);
            }
            else
            {
                np.Descendants<NumericValue>().FirstOrDefault().Text = statistic.TrustMigration.ToString();
            }

            // trust unsafe
            np = nc.Descendants<NumericPoint>().FirstOrDefault(dp1 => dp1.Index == 2);
            if (statistic.TrustUnsafe == 0)
            {
                nc.RemoveChild(np);
                return;
            }
            else
            {
                np.Descendants<NumericValue>().FirstOrDefault().Text = statistic.TrustUnsafe.ToString();
            }
        }

        /// <summary>
        /// Same method for the audit split, with idx 0 to 4 standing for received in one week, in
        /// one month, more than one month, exception and not audited.
        /// </summary>
        private void UpdateDoughnutChartAuditScore(DocumentFormat.OpenXml.Drawing.Charts.DoughnutChart dc, EmbeddedPackagePart embedded, BUStatistics statistic)
        {
            MemoryStream stream = new MemoryStream();
            GlobalReportGeneratorChartHelper helper = new GlobalReportGeneratorChartHelper();
            helper.BUAuditScore(stream, statistic);
            stream.Position = 0;
            embedded.FeedData(stream);

            var nc = dc.Elements<PieChartSeries>().FirstOrDefault().Descendants<NumberingCache>().FirstOrDefault();
            NumericPoint np;

            // audited 1 week
            np = nc.Descendants<NumericPoint>().FirstOrDefault(dp1 => dp1.Index == 0);
            // Zero counts remove their point, as in the trust doughnut. For counts 5, 0, 2, 1 and
            // 0, only idx 0, 2 and 3 remain.
            if (statistic.DomainReceivedInOneWeek == 0)
            {
                nc.RemoveChild(np);
            }
            else
            {
                np.Descendants<NumericValue>().FirstOrDefault().Text = statistic.DomainReceivedInOneWeek.ToString();
            }

            // audited 1 month
            np = nc.Descendants<NumericPoint>().FirstOrDefault(dp1 => dp1.Index == 1);
            if (statistic.DomainReceivedInOneMonth == 0)
            {
                nc.RemoveChild(np);
            }
            else
            {
                np.Descendants<NumericValue>().FirstOrDefault().Text = statistic.DomainReceivedInOneMonth.ToString();
            }

            // audited more than 1 month
            np = nc.Descendants<NumericPoint>().FirstOrDefault(dp1 => dp1.Index == 2);
            if (statistic.DomainReceivedButInMoreThanOneMonth == 0)
            {
                nc.RemoveChild(np);
            }
            else
            {
                np.Descendants<NumericValue>().FirstOrDefault().Text = statistic.DomainReceivedButInMoreThanOneMonth.ToString();
            }

            // derog
            np = nc.Descendants<NumericPoint>().FirstOrDefault(dp1 => dp1.Index == 3);
            if (statistic.DomainDerogation == 0)
            {
                nc.RemoveChild(np);
            }
            else
            {
                np.Descendants<NumericValue>().FirstOrDefault().Text = statistic.DomainDerogation.ToString();
            }

            // not audited
            np = nc.Descendants<NumericPoint>().FirstOrDefault(dp1 => dp1.Index == 4);
            if (statistic.DomainNotAudited == 0)
            {
                nc.RemoveChild(np);
                return;
            }
            else
            {
                np.Descendants<NumericValue>().FirstOrDefault().Text = statistic.DomainNotAudited.ToString();
            }
        }

        /// <summary>
        /// Shows one statistic as a single bar. The workbook is replaced, the first series' point
        /// at idx 0 gets AverageScore, and the series fill follows GetColorFromScore.
        /// </summary>
        private void UpdateBarChartBUScore(BarChart bc, CategoryAxisData cad, EmbeddedPackagePart embedded, BUStatistics statistic)
        {
            MemoryStream stream = new MemoryStream();
            GlobalReportGeneratorChartHelper helper = new GlobalReportGeneratorChartHelper();
            helper.BUAverageScore(stream, statistic);
            stream.Position = 0;
            embedded.FeedData(stream);

            var bcs = bc.Elements<BarChartSeries>().FirstOrDefault();
            // The point with idx 0 must already exist in the template's cache.
            bcs.Descendants<NumberingCache>().FirstOrDefault().Descendants<NumericPoint>().FirstOrDefault(dp1 => dp1.Index == 0).Descendants<NumericValue>().FirstOrDefault().Text = statistic.AverageScore.ToString();
            // Only the first RGB value under the series shape properties changes, so the template
            // series needs a solid RGB fill there.
            bcs.Elements<ChartShapeProperties>().FirstOrDefault().Descendants<DocumentFormat.OpenXml.Drawing.RgbColorModelHex>().FirstOrDefault().Val = GetColorFromScore(statistic.AverageScore);
        }


        /// <summary>
        /// Fills the domain table of a BU slide with one row per domain, in SortDomains order.
        /// Cells 0 to 8 hold domain, entity, audit state, risk, safe, unsafe and migration trusts,
        /// report status and last report date.
        /// </summary>
        private void UpdateBUDomainTable(A.Table table, BUStatistics statistic)
        {
            // The second row, after the header, is the row template.
            A.TableRow template = table.Descendants<A.TableRow>().ElementAt(1);
            // The copy is taken before the template row gets its first domain's values, so every
            // added row starts from the template's original content.
            A.TableRow templateToClone = (A.TableRow)template.CloneNode(true);
            statistic.SortDomains();
            // Iterates DomainsCount entries of Domains, so the count must not exceed the list
            // length. With zero domains the template row keeps its template content.
            for (int i = 0; i < statistic.DomainsCount; i++)
            {
                DomainStatistics domain = statistic.Domains[i];
                A.TableRow tr;
                // The first domain reuses the template row in place; later ones are fresh clones
                // appended at the end of the table.
                if (i == 0)
                {
                    tr = template;
                }
                else
                {
                    tr = (A.TableRow)templateToClone.CloneNode(true);
                }
                SetStringValueInTableCell(tr, 0, domain.Domain);
                SetStringValueInTableCell(tr, 1, domain.Entity);
                // An exception domain shows "Exception" in the audit cell, whatever its audit
                // state.
                if (domain.Derogation)
                {
                    SetStringValueInTableCell(tr, 2, "Exception");
                    SetBackgroundColorTableCell(tr, 2, "FFC000");
                    // if the domain has been forced, display it
                    if (domain.Audited)
                    {
                        // Only the fill changes, so the risk cell keeps the text the row template
                        // carried.
                        SetBackgroundColorTableCell(tr, 3, "FFC000");
                    }
                    else
                    {
                        // An exception domain that is not audited shows a risk of "100".
                        SetStringValueInTableCell(tr, 3, "100");
                        SetBackgroundColorTableCell(tr, 3, "F8696B");
                    }
                }
                else
                {
                    if (domain.Audited)
                    {
                        SetStringValueInTableCell(tr, 2, "Yes");
                        SetBackgroundColorTableCell(tr, 2, "63BE7B");

                        SetStringValueInTableCell(tr, 3, domain.RiskLevel.ToString());
                        // Risk below 34, from 34 to 66, and 67 or more get three different fills;
                        // 50 takes the middle one.
                        if (domain.RiskLevel < 34)
                            SetBackgroundColorTableCell(tr, 3, "63BE7B");
                        else if (domain.RiskLevel < 67)
                            SetBackgroundColorTableCell(tr, 3, "FFC000");
                        else
                            SetBackgroundColorTableCell(tr, 3, "F8696B");
                    }
                    else
                    {
                        SetStringValueInTableCell(tr, 2, "No");
                        SetBackgroundColorTableCell(tr, 2, "F8696B");
                        SetStringValueInTableCell(tr, 3, "100");
                        SetBackgroundColorTableCell(tr, 3, "F8696B");
                    }
                }

                // Trust counts go to cells 4 to 6 in the order safe, unsafe, migration, which is
                // not the chart series order.
                SetStringValueInTableCell(tr, 4, domain.SafeTrusts.ToString());
                SetStringValueInTableCell(tr, 5, domain.UnsafeTrusts.ToString());
                SetStringValueInTableCell(tr, 6, domain.MigrationTrusts.ToString());

                // DateTime.MinValue marks a domain with no report.
                if (domain.LastReport == DateTime.MinValue)
                {
                    if (domain.Derogation)
                    {
                        SetStringValueInTableCell(tr, 7, "Exception");
                        SetBackgroundColorTableCell(tr, 7, "FFC000");
                        SetStringValueInTableCell(tr, 8, "Exception");
                        SetFrontColorInTableCell(tr, 8, "FFC000");
                    }
                    else
                    {
                        SetStringValueInTableCell(tr, 7, "N/A");
                        SetStringValueInTableCell(tr, 8, "_No Audit");
                        SetFrontColorInTableCell(tr, 8, "FF0000");
                    }
                }
                else
                {
                    // A report counts as overdue once LastReport plus Step + 1 days lies before
                    // ReportDate. With Step 7, a report 9 days older than ReportDate is overdue,
                    // and one exactly 8 days older is on time. An exception domain shows
                    // "Exception" instead of "Overdue", and a recent report shows "On time" even
                    // for exception domains.
                    if (domain.LastReport.AddDays(Step + 1) < ReportDate)
                    {
                        if (domain.Derogation)
                        {
                            SetStringValueInTableCell(tr, 7, "Exception");
                            SetBackgroundColorTableCell(tr, 7, "FFC000");
                        }
                        else
                        {
                            SetStringValueInTableCell(tr, 7, "Overdue");
                            SetBackgroundColorTableCell(tr, 7, "F8696B");
                        }
                    }
                    else
                    {
                        SetStringValueInTableCell(tr, 7, "On time");
                        SetBackgroundColorTableCell(tr, 7, "63BE7B");
                    }
                    // ToShortDateString follows the current culture.
                    SetStringValueInTableCell(tr, 8, domain.LastReport.ToShortDateString());
                }

                // The template row is already in the table, so only clones are appended.
                if (i > 0)
                    table.Append(tr);
            }
        }

        /// <summary>
        /// Sets the text color of a cell by changing the first SolidFill under the first
        /// RunProperties in it. index counts every TableCell in the row. The cell must have
        /// RunProperties, and one without a SolidFill keeps its color.
        /// </summary>
        private void SetFrontColorInTableCell(DocumentFormat.OpenXml.Drawing.TableRow tr, int index, string value)
        {
            var fill = tr.Descendants<TableCell>().ElementAt(index).Descendants<RunProperties>().FirstOrDefault().Descendants<DocumentFormat.OpenXml.Drawing.SolidFill>().FirstOrDefault();
            if (fill != null)
            {
                // An existing RGB color is edited in place; otherwise a new RGB color is set on
                // the fill.
                if (fill.RgbColorModelHex != null)
                    fill.RgbColorModelHex.Val = value;
                else
                    fill.RgbColorModelHex = new DocumentFormat.OpenXml.Drawing.RgbColorModelHex() { Val = value };
            }
        }

        /// <summary>
        /// Same as the text color, for the cell background, through the cell's TableCellProperties;
        /// a cell without a SolidFill keeps its background.
        /// </summary>
        private void SetBackgroundColorTableCell(DocumentFormat.OpenXml.Drawing.TableRow tr, int index, string value)
        {
            var fill = tr.Descendants<TableCell>().ElementAt(index).Descendants<TableCellProperties>().FirstOrDefault().Descendants<DocumentFormat.OpenXml.Drawing.SolidFill>().FirstOrDefault();
            if (fill != null)
            {
                if (fill.RgbColorModelHex != null)
                    fill.RgbColorModelHex.Val = value;
                else
                    fill.RgbColorModelHex = new DocumentFormat.OpenXml.Drawing.RgbColorModelHex() { Val = value };
            }
        }


        /// <summary>
        /// Replaces the text of the first run in the cell, leaving any other runs as they are. The
        /// cell must contain a run.
        /// </summary>
        private void SetStringValueInTableCell(DocumentFormat.OpenXml.Drawing.TableRow tr, int index, string value)
        {
            var t = tr.Descendants<TableCell>().ElementAt(index).Descendants<DocumentFormat.OpenXml.Drawing.Run>().FirstOrDefault().Text;
            t.Text = value;
        }

        /// <summary>
        /// Builds a new table cell with one run in one paragraph; null or empty text becomes an
        /// empty run.
        /// </summary>
        private static TableCell CreateTextCell(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                text = string.Empty;
            }


            TableCell tc1 = new TableCell();

            // Specify the text in the cell using a TextBody element.
            DocumentFormat.OpenXml.Drawing.TextBody textBody1 = new DocumentFormat.OpenXml.Drawing.TextBody();
            DocumentFormat.OpenXml.Drawing.BodyProperties bodyProperties1 = new DocumentFormat.OpenXml.Drawing.BodyProperties();
            DocumentFormat.OpenXml.Drawing.ListStyle listStyle1 = new DocumentFormat.OpenXml.Drawing.ListStyle();

            DocumentFormat.OpenXml.Drawing.Paragraph paragraph1 = new DocumentFormat.OpenXml.Drawing.Paragraph();

            DocumentFormat.OpenXml.Drawing.Run run1 = new DocumentFormat.OpenXml.Drawing.Run();

            DocumentFormat.OpenXml.Drawing.RunProperties runProperties1 = new DocumentFormat.OpenXml.Drawing.RunProperties() { Language = "en-US", Dirty = false };

            DocumentFormat.OpenXml.Drawing.Text text1 = new DocumentFormat.OpenXml.Drawing.Text();
            DocumentFormat.OpenXml.Drawing.EndParagraphRunProperties endParagraphRunProperties1 = new DocumentFormat.OpenXml.Drawing.EndParagraphRunProperties() { Language = "en-US", Dirty = false };

            text1.Text = text;
            run1.Append(runProperties1);
            run1.Append(text1);

            paragraph1.Append(run1);
            paragraph1.Append(endParagraphRunProperties1);

            textBody1.Append(bodyProperties1);
            textBody1.Append(listStyle1);
            textBody1.Append(paragraph1);
            // The cell properties are appended after the text body, the order the a:tc element
            // requires.
            DocumentFormat.OpenXml.Drawing.TableCellProperties tableCell1 = new DocumentFormat.OpenXml.Drawing.TableCellProperties();

            tc1.Append(textBody1);
            tc1.Append(tableCell1);

            return tc1;
        }

        /// <summary>
        /// Adds one point with idx index to a numbering cache. Zero is not stored, so the cache
        /// holds only non-zero values, each at its BU's index: values 3, 0, 5 give points at idx 0
        /// and 2.
        /// </summary>
        private void AddValueToCache(NumberingCache nc, int index, int value)
        {
            if (value == 0)
                return;
            NumericPoint numericPoint = new NumericPoint() { Index = (uint)index };
            NumericValue nv = new NumericValue();
            nv.Text = value.ToString();
            numericPoint.Append(nv);
            nc.Append(numericPoint);
        }

        /// <summary>
        /// The caches are rebuilt with one point per BU, so their point count must follow.
        /// </summary>
        private void SetPointCount(int count, params DocumentFormat.OpenXml.OpenXmlElement[] caches)
        {
            foreach (var cache in caches)
            {
                // A null cache belongs to a series the template did not have and is skipped. Any
                // other cache must hold a PointCount child.
                if (cache != null)
                    cache.GetFirstChild<PointCount>().Val = (uint)count;
            }
        }

        /// <summary>
        /// Maps a score to one of three fill values: below 34, 34 to 66, and 67 or more. The same
        /// thresholds color the risk cells of the domain table.
        /// </summary>
        private string GetColorFromScore(int score)
        {
            if (score < 34)
                return "92D050";
            else if (score < 67)
                return "FFC000";
            else
                return "FF0000";
        }

        /// <summary>
        /// Builds a c:dPt override for one point, holding its idx and a solid fill from
        /// GetColorFromScore. Appending it to a series gives that one bar its own color.
        /// </summary>
        private DataPoint GenerateDataPoint(int index, int score)
        {
            DataPoint dataPoint2 = new DataPoint();
            DocumentFormat.OpenXml.Drawing.Charts.Index index1 = new DocumentFormat.OpenXml.Drawing.Charts.Index() { Val = (uint)index };
            ChartShapeProperties chartShapeProperties2 = new ChartShapeProperties();

            DocumentFormat.OpenXml.Drawing.SolidFill solidFill2 = new DocumentFormat.OpenXml.Drawing.SolidFill();
            DocumentFormat.OpenXml.Drawing.RgbColorModelHex rgbColorModelHex2 = new DocumentFormat.OpenXml.Drawing.RgbColorModelHex() { Val = GetColorFromScore(score) };

            solidFill2.Append(rgbColorModelHex2);

            chartShapeProperties2.Append(solidFill2);

            dataPoint2.Append(index1);
            dataPoint2.Append(chartShapeProperties2);

            return dataPoint2;
        }
    }

}
