/*
 * Builds small single-sheet .xlsx workbooks into a caller-supplied stream, each holding the data
 * table behind one chart of business-unit statistics. Every public method passes a delegate to
 * partToStream, which creates the package, its styles and one sheet, hands the still-empty
 * worksheet part to the delegate, and saves everything when the document is disposed. Row 1 is
 * always a header whose first cell is empty and whose other cells name the series. The rows after
 * it hold a label in the first column and values after it, with non-positive counts turned into
 * null by CheckZeroValue. The multi-unit methods also return the largest total they saw.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Collections.Generic;
using System.IO;

namespace JalleRio
{
    public class GlobalReportGeneratorChartHelper: JalleRio.OfficeUtil.ExcelFileGenerator
    {
        /// <summary>
        /// Public and static, so a change made anywhere affects every header that AuditingStat
        /// builds afterwards. With the default of 7, the third header cell reads "Audited &gt; 7
        /// days ago". Here it is used only in that text.
        /// </summary>
        public static int Step = 7;

        /// <summary>
        /// Writes one row per business unit in list order, so unit i goes to row i + 2 and three
        /// units fill rows 2 to 4. Returns the largest DomainsCount among the units, or 0 when the
        /// list is empty.
        /// </summary>
        public int AuditingStat(Stream stream, List<JalleRio.Model.BUStatistics> conso)
        {
            int max = 0;
            this.partToStream(stream, delegate (WorksheetPart worksheetPart)
            {
                Worksheet worksheet = new Worksheet();
                SheetData sheetData = new SheetData();
                List<object> values = new List<object> { "", "Audited", "Audited > " + Step + " days ago", "Exception", "Not audited" };
                sheetData.Append(this.GenerateRow(1, values));
                for (int i = 0; i < conso.Count; i++)
                {
                    // The four value columns follow the header order, so a unit with no exceptions
                    // gets null rather than 0 in the Exception column.
                    List<object> line = new List<object> { conso[i].BU, this.CheckZeroValue(conso[i].DomainReceivedInTime), this.CheckZeroValue(conso[i].DomainReceivedButNotInTime), this.CheckZeroValue(conso[i].DomainDerogation), this.CheckZeroValue(conso[i].DomainNotAudited) };
                    if (conso[i].DomainsCount > max)
                    {
                        max = conso[i].DomainsCount;
                    }
                    sheetData.Append(this.GenerateRow(2 + i, line));
                }
                worksheet.Append(sheetData);
                worksheetPart.Worksheet = worksheet;
            });
            // max is set inside the delegate, which partToStream runs before it returns, so the
            // value is final here.
            return max;
        }

        /// <summary>
        /// Same layout as AuditingStat, but with the three trust columns per unit. The return value
        /// is the highest TrustCount, or 0 for an empty list.
        /// </summary>
        public int SIDFilteringStat(Stream stream, List<JalleRio.Model.BUStatistics> conso)
        {
            int max = 0;
            this.partToStream(stream, delegate (WorksheetPart worksheetPart)
            {
                Worksheet worksheet = new Worksheet();
                SheetData sheetData = new SheetData();
                List<object> values = new List<object> { "", "SID Filtered trusts", "Trusts on migration", "Not SID Filtered trusts" };
                sheetData.Append(this.GenerateRow(1, values));
                for (int i = 0; i < conso.Count; i++)
                {
                    List<object> line = new List<object> { conso[i].BU, this.CheckZeroValue(conso[i].TrustSafe), this.CheckZeroValue(conso[i].TrustMigration), this.CheckZeroValue(conso[i].TrustUnsafe) };
                    if (conso[i].TrustCount > max)
                    {
                        max = conso[i].TrustCount;
                    }
                    sheetData.Append(this.GenerateRow(2 + i, line));
                }
                worksheet.Append(sheetData);
                worksheetPart.Worksheet = worksheet;
            });
            return max;
        }

        public void ScoreStat(Stream stream, List<JalleRio.Model.BUStatistics> conso)
        {
            this.partToStream(stream, delegate (WorksheetPart worksheetPart)
            {
                Worksheet worksheet = new Worksheet();
                SheetData sheetData = new SheetData();
                List<object> values = new List<object> { "", "Score", "opposite" };
                sheetData.Append(this.GenerateRow(1, values));
                for (int i = 0; i < conso.Count; i++)
                {
                    // For an average score of 72, the row holds 72 and 28. Both values go through
                    // CheckZeroValue, so a score of 0 leaves the Score cell null and a score of
                    // 100 leaves the opposite cell null.
                    List<object> line = new List<object> { conso[i].BU, this.CheckZeroValue(conso[i].AverageScore), this.CheckZeroValue(100 - conso[i].AverageScore) };
                    sheetData.Append(this.GenerateRow(2 + i, line));
                }
                worksheet.Append(sheetData);
                worksheetPart.Worksheet = worksheet;
            });
        }

        /// <summary>
        /// Covers a single unit, with five fixed audit categories in rows 2 to 6 under one "Audit"
        /// column. Here the row labels, not the header, name the categories.
        /// </summary>
        public void BUAuditScore(MemoryStream stream, JalleRio.Model.BUStatistics statistic)
        {
            this.partToStream(stream, delegate (WorksheetPart worksheetPart)
            {
                Worksheet worksheet = new Worksheet();
                SheetData sheetData = new SheetData();
                List<object> values = new List<object> { "", "Audit" };
                sheetData.Append(this.GenerateRow(1, values));
                sheetData.Append(this.GenerateRow(2, new List<object> { "Audited < 1 week", this.CheckZeroValue(statistic.DomainReceivedInOneWeek) }));
                sheetData.Append(this.GenerateRow(3, new List<object> { "Audited > 1 week & < 1 month", this.CheckZeroValue(statistic.DomainReceivedInOneMonth) }));
                sheetData.Append(this.GenerateRow(4, new List<object> { "Audited > 1 month", this.CheckZeroValue(statistic.DomainReceivedButInMoreThanOneMonth) }));
                sheetData.Append(this.GenerateRow(5, new List<object> { "Exception", this.CheckZeroValue(statistic.DomainDerogation) }));
                sheetData.Append(this.GenerateRow(6, new List<object> { "Not audited", this.CheckZeroValue(statistic.DomainNotAudited) }));
                worksheet.Append(sheetData);
                worksheetPart.Worksheet = worksheet;
            });
        }

        /// <summary>
        /// Same single-unit shape as BUAuditScore, with the three trust states in rows 2 to 4.
        /// </summary>
        public void BUSIDFiltering(MemoryStream stream, JalleRio.Model.BUStatistics statistic)
        {
            this.partToStream(stream, delegate (WorksheetPart worksheetPart)
            {
                Worksheet worksheet = new Worksheet();
                SheetData sheetData = new SheetData();
                List<object> values = new List<object> { "", "#SIDFiltering" };
                sheetData.Append(this.GenerateRow(1, values));
                sheetData.Append(this.GenerateRow(2, new List<object> { "Activated", this.CheckZeroValue(statistic.TrustSafe) }));
                sheetData.Append(this.GenerateRow(3, new List<object> { "Migration", this.CheckZeroValue(statistic.TrustMigration) }));
                sheetData.Append(this.GenerateRow(4, new List<object> { "Not activated", this.CheckZeroValue(statistic.TrustUnsafe) }));
                worksheet.Append(sheetData);
                worksheetPart.Worksheet = worksheet;
            });
        }

        /// <summary>
        /// Writes one data row labelled "BU" holding the score and 100 minus it. Unlike ScoreStat,
        /// these values do not go through CheckZeroValue, so a score of 0 writes 0 and 100 rather
        /// than null and 100.
        /// </summary>
        public void BUAverageScore(MemoryStream stream, JalleRio.Model.BUStatistics statistic)
        {
            this.partToStream(stream, delegate (WorksheetPart worksheetPart)
            {
                Worksheet worksheet = new Worksheet();
                SheetData sheetData = new SheetData();
                List<object> values = new List<object> { "", "Score", "opposite" };
                sheetData.Append(this.GenerateRow(1, values));
                sheetData.Append(this.GenerateRow(2, new List<object> { "BU", statistic.AverageScore, 100 - statistic.AverageScore }));
                worksheet.Append(sheetData);
                worksheetPart.Worksheet = worksheet;
            });
        }

        /// <summary>
        /// Boxes a positive value and maps 0 or any negative value to null. For example, 3 gives 3
        /// and 0 gives null.
        /// </summary>
        private object CheckZeroValue(int value)
        {
            if (value > 0)
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// The package is created with autoSave set to true, so both what is built here and what
        /// the delegate adds reach the stream when the using block disposes the document. For that
        /// reason dataConverter has to run inside the block, which it does as the last step.
        /// </summary>
        private void partToStream(Stream stream, DataToXlsx dataConverter)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(stream, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook, true))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();
                Workbook workbook = new Workbook();
                // Declares the relationships namespace under the prefix r, which the Sheet's Id
                // attribute below is written in.
                workbook.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");

                WorkbookStylesPart workbookStylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
                workbookStylesPart.Stylesheet = GenerateStylesheet();
                workbookStylesPart.Stylesheet.Save();

                Sheets sheets = new Sheets();
                workbook.Append(sheets);

                workbookPart.Workbook = workbook;
                uint sheetnumber = 1;

                // Every workbook made here has this one sheet only. Its Id has to equal the
                // relationship id given to the worksheet part below, or the sheet entry points at
                // no part.
                Sheet sheet = new Sheet
                {
                    Name = "Feuil1",
                    SheetId = sheetnumber,
                    Id = "rId" + sheetnumber
                };
                sheets.Append(sheet);

                // The post-increment uses sheetnumber as "rId1" before it is incremented, so this id
                // matches the sheet's Id.
                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>("rId" + sheetnumber++);

                // The part handed over has no Worksheet yet; each caller builds one and assigns
                // worksheetPart.Worksheet itself.
                dataConverter(worksheetPart);
            }
        }

        /// <summary>
        /// Callback shape used by every public method: fill the given worksheet part.
        /// </summary>
        private delegate void DataToXlsx(WorksheetPart worksheetPart);

    }
}
