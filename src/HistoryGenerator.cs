/*
 * Builds an Excel workbook that summarizes a collection of PingCastle healthcheck reports over
 * time. The file-path overload of GenerateHistory creates or truncates the file and passes it to
 * the stream overload. That overload creates the workbook and stylesheet, then adds five
 * worksheets in a fixed order. Score History has one row per history key point. The Global, BU and
 * Entity sheets are filled from one shared set of statistics taken every Step days, and Change
 * History lists what ChangeAnalyzer reports. BU and entity labels come from matching each domain
 * against the configuration's entity map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using PingCastle.Data;
using PingCastle.Healthcheck;
using JalleRio.Model;
using JalleRio.OfficeUtil;

namespace JalleRio
{
    public class HistoryGenerator : ExcelFileGenerator
    {
        public PingCastleReportHistoryCollection<HealthcheckData> History { get; set; }
        public IDomainConfiguration DomainConfigurationData { get; set; }
        public HistoryGenerator(PingCastleReportHistoryCollection<HealthcheckData> history, IDomainConfiguration domainConfiguration)
        {
            this.History = history;
            this.DomainConfigurationData = domainConfiguration;
        }

        public void GenerateHistory(string reportfile)
        {
            // FileMode.Create overwrites an existing file. The inner document is disposed first,
            // so it finishes writing before this stream closes.
            using (FileStream outputfile = new FileStream(reportfile, FileMode.Create, FileAccess.ReadWrite))
            {
                GenerateHistory(outputfile);
            }
        }

        public void GenerateHistory(Stream report)
        {
            // With autoSave set to true, the parts are saved when the document is disposed at the
            // end of this block, so the stream must stay open until then.
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(report, SpreadsheetDocumentType.Workbook, true))
            {
                WorkbookPart wbp = document.AddWorkbookPart();
                Workbook workbook = new Workbook();
                // Declares the r prefix for the relationships namespace that the Id attribute of
                // each Sheet refers to.
                workbook.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                WorkbookStylesPart stylesPart = wbp.AddNewPart<WorkbookStylesPart>();
                stylesPart.Stylesheet = GenerateStylesheet();
                stylesPart.Stylesheet.Save();

                Sheets sheets = new Sheets();
                workbook.Append(sheets);
                wbp.Workbook = workbook;

                // Each Sheet uses i for both its SheetId and its rIdN. The next AddNewPart
                // post-increments i, so the part gets the same relationship id as the Sheet just
                // appended. For example, Score History gets 1 and rId1, and Change History gets 5
                // and rId5.
                uint i = 1;
                var sheet = new Sheet()
                {
                    Name = "Score History",
                    SheetId = i,
                    Id = "rId" + i
                };
                sheets.Append(sheet);
                WorksheetPart wsp = wbp.AddNewPart<WorksheetPart>("rId" + (i++));
                GenerateScoreHistory(wsp);

                sheet = new Sheet()
                {
                    Name = "Global History",
                    SheetId = i,
                    Id = "rId" + i
                };
                sheets.Append(sheet);
                var globalHistoryPart = wbp.AddNewPart<WorksheetPart>("rId" + (i++));

                sheet = new Sheet()
                {
                    Name = "BU History",
                    SheetId = i,
                    Id = "rId" + i
                };
                sheets.Append(sheet);
                var buHistoryPart = wbp.AddNewPart<WorksheetPart>("rId" + (i++));

                sheet = new Sheet()
                {
                    Name = "Entity History",
                    SheetId = i,
                    Id = "rId" + i
                };
                sheets.Append(sheet);
                var entityHistoryPart = wbp.AddNewPart<WorksheetPart>("rId" + (i++));

                // All three parts must already be created, because one pass computes the dated
                // statistics and fills them together.
                GenerateHistory(globalHistoryPart, buHistoryPart, entityHistoryPart);

                sheet = new Sheet()
                {
                    Name = "Change History",
                    SheetId = i,
                    Id = "rId" + i
                };
                sheets.Append(sheet);
                wsp = wbp.AddNewPart<WorksheetPart>("rId" + (i++));
                GenerateChangeHistory(wsp);
            }
        }

        void GenerateScoreHistory(WorksheetPart worksheetPart)
        {
            Worksheet worksheet = new Worksheet();
            SheetData sheetData = new SheetData();
            // Header order must match the order of the values appended for each row below.
            List<object> values = new List<object> { "BU", "Entity", "Domain", "SID", "Generated Date", "Global Score", "Stale Objects Score", "Privileged Score", "Trusts Score", "Anomaly Score" };
            sheetData.Append(GenerateRow(1, values));
            // The header occupies row 1, so the pre-increment makes the first data row 2.
            int index = 1;
            foreach (var entry in History.GetKeyPoints())
            {
                var hcdata = History.GetItem(entry);
                // result[0] is the BU and result[1] is the Entity, both "Unknown" when no map
                // entry matches the domain.
                var result = GetBUData(hcdata.DomainFQDN, hcdata.DomainSid);
                sheetData.Append(GenerateRow(++index, new List<object>
                {
                    result[0],
                    result[1],
                    hcdata.DomainFQDN,
                    hcdata.DomainSid,
                    hcdata.GenerationDate,
                    hcdata.GlobalScore,
                    hcdata.StaleObjectsScore,
                    hcdata.PrivilegiedGroupScore,
                    hcdata.TrustScore,
                    hcdata.AnomalyScore,
                }));
            }
            worksheet.Append(sheetData);
            worksheetPart.Worksheet = worksheet;
        }

        /// <summary>
        /// Number of days between sampled dates in the BU history sheets. Because it is static, a
        /// change applies to every instance.
        /// </summary>
        public static int Step = 7;

        void GenerateHistory(WorksheetPart GlobalHistoryWorksheetPart,
            WorksheetPart BUHistoryWorksheetPart,
            WorksheetPart EntityHistoryWorksheetPart)
        {
            DateTime min = this.History.MinDate;
            DateTime max = this.History.MaxDate;
            // When the history's max date is DateTime.MinValue, sampling starts from the current
            // time instead.
            if (max == DateTime.MinValue)
                max = DateTime.Now;
            Dictionary<DateTime, DomainsInformationAndStatistics> domainStats = new Dictionary<DateTime, DomainsInformationAndStatistics>();
            // Walks backward from max in Step-day decrements while the date is not before min.
            // With max at day 22, min at day 1 and Step 7, it samples days 22, 15, 8 and 1, and
            // stops at day -6.
            while (max >= min)
            {
                DomainsInformationAndStatistics stats = new DomainsInformationAndStatistics(this.DomainConfigurationData);
                // Each sample loads the reports the history returns for that date, so every key
                // holds a snapshot of that moment.
                stats.LoadReports(this.History.GetDataReportAtDate(max), max);
                domainStats.Add(max, stats);
                max = max.AddDays(-Step);
            }

            // Level 0 gives one global row per date, level 1 gives one row per BU, and level 2
            // gives one row per entity.
            GenerateBUHistory(GlobalHistoryWorksheetPart, 0, domainStats);
            GenerateBUHistory(BUHistoryWorksheetPart, 1, domainStats);
            GenerateBUHistory(EntityHistoryWorksheetPart, 2, domainStats);
        }
        void GenerateBUHistory(WorksheetPart worksheetPart, int level, Dictionary<DateTime, DomainsInformationAndStatistics> domainStats)
        {
            Worksheet worksheet = new Worksheet();
            SheetData sheetData = new SheetData();
            List<object> values = new List<object>
            {
                "Date", "BU", "Entity", "Domain Number", "Script deployed", "Domain Exception", "Average Risk Level", "Trust Number", "Safe trust number",
                "Migration trust number", "Unsafe trust number", "Last update date", "First update date"
            };
            // Entity (index 2) is removed before BU (index 1). Removing BU first would shift
            // Entity into index 1, and the wrong column would go. Level 0 keeps neither, level 1
            // keeps BU, and level 2 keeps both.
            if (level < 2)
                values.RemoveAt(2);
            if (level < 1)
                values.RemoveAt(1);
            sheetData.Append(GenerateRow(1, values));
            int index = 1;
            // Every sampled date contributes as many rows as its statistics list has entries, and
            // each row repeats that date in the first column.
            foreach (var date in domainStats.Keys)
            {
                List<BUStatistics> stats;
                if (level == 0)
                    stats = new List<BUStatistics> { domainStats[date].GlobalStatistic };
                else if (level == 1)
                    stats = domainStats[date].BUStatistics;
                else
                    stats = domainStats[date].EntityStatistics;
                for (int i = 0; i < stats.Count; i++)
                {
                    values = new List<object>
                    {
                        date, stats[i].BU, stats[i].Entity, stats[i].DomainsCount, stats[i].DomainAudited, stats[i].DomainDerogation,
                        stats[i].AverageScore, stats[i].TrustCount, stats[i].TrustSafe, stats[i].TrustMigration, stats[i].TrustUnsafe,
                        stats[i].LastUpdate, stats[i].FirstUpdate
                    };
                    // Applies the same removals as the header so that data columns stay aligned
                    // with their titles.
                    if (level < 2)
                        values.RemoveAt(2);
                    if (level < 1)
                        values.RemoveAt(1);
                    sheetData.Append(GenerateRow(++index, values));
                }
            }
            worksheet.Append(sheetData);
            worksheetPart.Worksheet = worksheet;
        }

        private void GenerateChangeHistory(WorksheetPart worksheetPart)
        {
            Worksheet worksheet = new Worksheet();
            SheetData sheetData = new SheetData();
            List<object> values = new List<object>
                                      {
                                          "Approximative Date",
                                          "BU",
                                          "Entity",
                                          "Domain",
                                          "Sid",
                                          "Change"};
            sheetData.Append(GenerateRow(1, values));
            // The analyzer gets the current time, the whole history and the entity map. Each
            // change it returns becomes one row.
            var computer = new ChangeAnalyzer(DateTime.Now, this.History, this.DomainConfigurationData.Entities);
            var changes = computer.Analyze();
            int index = 1;
            foreach (var change in changes)
            {
                sheetData.Append(
                    GenerateRow(
                        ++index,
                        new List<object>
                            {
                                change.Date,
                                change.Entity is EntityMapDetail ? ((EntityMapDetail)change.Entity).BU : "",
                                change.Entity is EntityMapDetail ? ((EntityMapDetail)change.Entity).Entity : "",
                                change.Domain.DomainName,
                                change.Domain.DomainSID == null ? "" : change.Domain.DomainSID,
                                change.Status.ToString()
                            }));
            }
            worksheet.Append(sheetData);
            worksheetPart.Worksheet = worksheet;
        }

        private string[] GetBUData(string domainFQDN, string domainSID)
        {
            // The key is built with a null third argument and compared with == against each map's
            // Domain. The first matching entry wins.
            var key = DomainKey.Create(domainFQDN, domainSID, null);
            foreach (EntityMapDetail map in DomainConfigurationData.Entities)
            {
                if (map.Domain == key)
                {
                    return new string[]{ map.BU, map.Entity};
                }
            }
            // Returned when no entity map entry matches, so callers can always read both indexes.
            return new string[] { "Unknown", "Unknown" };
        }
    }
}
