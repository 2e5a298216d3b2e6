/*
 * Builds an Excel workbook with three sheets, Domains, Migrations and Exceptions, either from a
 * given domain configuration or from one sample row per sheet. The file-path overload opens a new
 * file and passes the stream on. The one-argument stream overload fills sample entity, migration
 * and exception objects and hands them to the two-argument overload. That overload creates the
 * spreadsheet package, attaches a stylesheet, then registers each sheet and builds its worksheet
 * part. Each sheet builder writes column widths, a header row, one row per item and a table over
 * header plus data rows, using helpers from the base class.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using PingCastle.Healthcheck;
using JalleRio.Model;
using JalleRio.OfficeUtil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalleRio
{
    public class DomainConfigurationTemplateGenerator : ExcelFileGenerator
    {
        /// <summary>
        /// FileMode.CreateNew makes FileStream throw an IOException when the file already exists,
        /// so an existing template is never overwritten; the using block closes the file once the
        /// workbook is written.
        /// </summary>
        public void GenerateGroupReportTeamplate(string outputfile)
        {

            using (FileStream st = new FileStream(outputfile, FileMode.CreateNew))
            {
                GenerateGroupReportTeamplate(st);
            }
        }

        /// <summary>
        /// Fills the template with one example of each kind of record, so users see every column in
        /// use. The dates are relative to today: start 30 days back and end 30 days ahead, with
        /// .Date cutting off the time of day.
        /// </summary>
        public void GenerateGroupReportTeamplate(Stream stream)
        {
            // data
            var entity = new EntityMapDetail();
            entity.BU = "Example BU";
            entity.Entity = "Example Entity";
            entity.Domain = PingCastle.Data.DomainKey.Create("Domain.example.com", null, null);
            entity.Status = DomainStatus.Active;
            entity.Contact = "superman@superheros.com";
            // This text is guidance for whoever fills in the template; it lands in the Comment
            // column of the sample row.
            entity.Comment = "Use \"<NoAD>\" as domain to make appears empty BU. SID is optional. It is used as disambiguation when multiple domains have the same name.";
            var migration = new MigrationDetail()
            {
                StartMigration = DateTime.Now.AddDays(-30).Date,
                EndMigration = DateTime.Now.AddDays(30).Date,
                Comment = "this migration has been validated by xxx. All SID columns are optional. There are used when non unique domain names are used.",
                Source = PingCastle.Data.DomainKey.Create("souredomain.com", null, null),
                Target = PingCastle.Data.DomainKey.Create("targetdomain.com", null, null),
            };
            var ex = new ExceptionDetail()
            {
                Domain = PingCastle.Data.DomainKey.Create("mydomain.com", null, null),
                Rule = "T-SIDFiltering",
                StartException = DateTime.Now.AddDays(-30).Date,
                EndException = DateTime.Now.AddDays(30).Date,
                Comment = "The Rule ID can be found in the xml file or in the rule list. SID column is used when non unique domain names are used.",
            };
            // output

            GenerateGroupReportTeamplate(stream,
                new BasicDomainConfiguration
                {
                    Entities = new OwnerInformationReferences { entity },
                    Migrations = new List<MigrationDetail>() { migration },
                    Exceptions = new List<ExceptionDetail>() { ex },
                });
        }

        /// <summary>
        /// Each Sheet's Id must equal the relationship id given to AddNewPart for its worksheet
        /// part, or the workbook cannot find the sheet's content; SheetId 1 to 3 sets the tab
        /// order. The package is written to the stream when the using block disposes the document.
        /// </summary>
        public void GenerateGroupReportTeamplate(Stream stream, IDomainConfiguration configuration)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();
                DocumentFormat.OpenXml.Spreadsheet.Workbook workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();
                // Declares the "r" prefix used by relationship attributes such as the Sheet Id
                // values.
                workbook.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                var stylePart = workbookPart.AddNewPart<WorkbookStylesPart>();
                // The stylesheet is attached and saved before any worksheet is built.
                stylePart.Stylesheet = GenerateStylesheet();
                stylePart.Stylesheet.Save();
                Sheets sheets = new Sheets();
                workbook.Append(sheets);
                workbookPart.Workbook = workbook;

                Sheet sheet = new Sheet() { Name = "Domains", SheetId = 1, Id = "rId1" };
                sheets.Append(sheet);

                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>("rId1");
                GenerateSheetDomain(worksheetPart, configuration.Entities);

                sheet = new Sheet() { Name = "Migrations", SheetId = 2, Id = "rId2" };
                sheets.Append(sheet);

                worksheetPart = workbookPart.AddNewPart<WorksheetPart>("rId2");
                GenerateSheetMigrations(worksheetPart, configuration.Migrations);

                sheet = new Sheet() { Name = "Exceptions", SheetId = 3, Id = "rId3" };
                sheets.Append(sheet);

                worksheetPart = workbookPart.AddNewPart<WorksheetPart>("rId3");
                GenerateSheetExceptions(worksheetPart, configuration.Exceptions);
            }
        }

        /// <summary>
        /// Every element of Domains must be an EntityMapDetail: the "as" cast yields null for any
        /// other OwnerInformation type, and reading its fields then throws a
        /// NullReferenceException.
        /// </summary>
        private void GenerateSheetDomain(WorksheetPart worksheetPart, List<PingCastle.Healthcheck.OwnerInformation> Domains)
        {
            Worksheet worksheet = new Worksheet();
            Columns columns = new Columns();

            // Each call gives one column (equal min and max index) its width.
            columns.Append(CreateColumnData(2, 2, 14.140625));
            columns.Append(CreateColumnData(3, 3, 20.5703125));
            columns.Append(CreateColumnData(4, 4, 6.140625));
            columns.Append(CreateColumnData(5, 5, 8.7109375));
            columns.Append(CreateColumnData(6, 6, 26.42578125));
            columns.Append(CreateColumnData(7, 7, 129.85546875));

            // Children are appended in the order the worksheet schema requires: columns, sheet
            // data, data validations, then table parts.
            worksheet.Append(columns);


            SheetData sheetData = new SheetData();
            List<object> values = new List<object> { "BU", "Entity", "Domain", "SID", "Status", "Contact", "Comment" };
            // Row 1 holds the headers; the data row for item i goes to row 2 + i.
            sheetData.Append(GenerateRow(1, values));
            for (int i = 0 ; i < Domains.Count ; i++)
            {
                var e = Domains[i] as EntityMapDetail;
                // Status is written as the enum's integer value, a hyphen and its friendly name,
                // the same number-hyphen-name form used by the dropdown entries.
                sheetData.Append(GenerateRow(2 + i, new List<object> { e.BU, e.Entity, e.Domain.DomainName, e.Domain.DomainSID, (int)e.Status+"-"+e.Status.ToFriendlyName(),e.Contact, e.Comment }));
            }
            worksheet.Append(sheetData);
            // Data rows run from 2 to 1 + Count; with no data the range still ends at row 2, so
            // the table keeps one empty body row. Example: three domains give lastRow 4 and a
            // validation range of E2:E4.
            int lastRow = Domains.Count > 0 ? 1 + Domains.Count : 2;
            DataValidations dataValidations1 = new DataValidations() { Count = (UInt32Value)1U };
            // The dropdown covers the Status cells of the table's data rows.
            DocumentFormat.OpenXml.Spreadsheet.DataValidation dataValidation1 = new DocumentFormat.OpenXml.Spreadsheet.DataValidation() { Type = DataValidationValues.List, AllowBlank = true, ShowInputMessage = true, ShowErrorMessage = true, SequenceOfReferences = new ListValue<StringValue>() { InnerText = "E2:E" + lastRow } };
            // A quoted, comma-separated literal in Formula1 defines the dropdown choices inline
            // rather than pointing at a cell range.
            dataValidation1.Append(new Formula1() { Text = "\"1-Active,2-Removed,3-Exception,9-Out Of Scope\"" });
            dataValidations1.AddChild(dataValidation1);
            worksheet.Append(dataValidations1);
            // add the table
            var tableDefinition = worksheetPart.AddNewPart<TableDefinitionPart>("rId2");
            // The table covers the header row through lastRow and takes its column names from the
            // header values.
            GenerateTableDefinitionPart1Content(tableDefinition, values, "Domains" , lastRow);
            TableParts tableParts1 = new TableParts() { Count = (UInt32Value)1U };
            // The TablePart Id must equal the relationship id passed to AddNewPart above;
            // relationship ids are scoped to each worksheet part, so all three sheets can reuse
            // "rId2".
            TablePart tablePart = new TablePart() { Id = "rId2" };
            tableParts1.Append(tablePart);
            worksheet.Append(tableParts1);

            // The worksheet is assigned only after all its children are appended, so the part
            // holds the complete element tree.
            worksheetPart.Worksheet = worksheet;
        }

        /// <summary>
        /// Seven columns, widths set for columns 1 to 7; each migration needs non-null Source and
        /// Target, since their DomainName and DomainSID are read directly.
        /// </summary>
        private void GenerateSheetMigrations(WorksheetPart worksheetPart, List<MigrationDetail> migrations)
        {
            Worksheet worksheet = new Worksheet();
            Columns columns = new Columns();

            columns.Append(CreateColumnData(1, 1, 17.140625));
            columns.Append(CreateColumnData(2, 2, 12.5703125));
            columns.Append(CreateColumnData(3, 3, 17.42578125));
            columns.Append(CreateColumnData(4, 4, 12.140625));
            columns.Append(CreateColumnData(5, 5, 16.42578125));
            columns.Append(CreateColumnData(6, 6, 12));
            columns.Append(CreateColumnData(7, 7, 118));

            worksheet.Append(columns);

            SheetData sheetData = new SheetData();
            List<object> values = new List<object> { "Source Domain", "Source SID", "Target Domain", "Target SID", "Start migration",  "End Migration", "Comment" };
            sheetData.Append(GenerateRow(1, values));
            for (int i = 0; i < migrations.Count; i++)
            {
                // Start and end dates are passed as DateTime values; the row helper decides how
                // they appear in the cell.
                sheetData.Append(GenerateRow(2 + i, new List<object> { migrations[i].Source.DomainName, migrations[i].Source.DomainSID, migrations[i].Target.DomainName, migrations[i].Target.DomainSID, migrations[i].StartMigration, migrations[i].EndMigration, migrations[i].Comment }));
            }
            worksheet.Append(sheetData);

            // add the table
            var tableDefinition = worksheetPart.AddNewPart<TableDefinitionPart>("rId2");
            // Same last-row rule as the Domains sheet: 1 + Count, or 2 when the list is empty so
            // the table keeps a body row.
            GenerateTableDefinitionPart1Content(tableDefinition, values, "Migrations", migrations.Count > 0 ? 1 + migrations.Count : 2);
            TableParts tableParts1 = new TableParts() { Count = (UInt32Value)1U };
            TablePart tablePart = new TablePart() { Id = "rId2" };
            tableParts1.Append(tablePart);
            worksheet.Append(tableParts1);

            worksheetPart.Worksheet = worksheet;
        }

        /// <summary>
        /// Six columns, with no dropdown validation; every exception needs a non-null Domain, since
        /// its name and SID are read directly.
        /// </summary>
        private void GenerateSheetExceptions(WorksheetPart worksheetPart, List<ExceptionDetail> Exceptions)
        {
            Worksheet worksheet = new Worksheet();
            Columns columns = new Columns();

            columns.Append(CreateColumnData(1, 1, 14.7109375));
            columns.Append(CreateColumnData(2, 2, 6.140625));
            columns.Append(CreateColumnData(3, 3, 13));
            columns.Append(CreateColumnData(4, 4, 16.42578125));
            columns.Append(CreateColumnData(5, 5, 12));
            columns.Append(CreateColumnData(6, 6, 108.7109375));

            worksheet.Append(columns);

            SheetData sheetData = new SheetData();
            List<object> values = new List<object> { "Domain","SID", "Rule", "Start exception", "End exception", "Comment" };
            sheetData.Append(GenerateRow(1, values));
            for (int i = 0; i < Exceptions.Count; i++)
            {
                // Column order here must match the six header values above, because the table
                // names its columns from those headers.
                sheetData.Append(GenerateRow(2 + i, new List<object> {Exceptions[i].Domain.DomainName, Exceptions[i].Domain.DomainSID, Exceptions[i].Rule, Exceptions[i].StartException, Exceptions[i].EndException, Exceptions[i].Comment }));
            }
            worksheet.Append(sheetData);

            // add the table
            var tableDefinition = worksheetPart.AddNewPart<TableDefinitionPart>("rId2");
            // An empty list still yields a table from row 1 to row 2, the same rule as the other
            // two sheets.
            GenerateTableDefinitionPart1Content(tableDefinition, values, "Exceptions", Exceptions.Count > 0 ? 1 + Exceptions.Count : 2);
            TableParts tableParts1 = new TableParts() { Count = (UInt32Value)1U };
            TablePart tablePart = new TablePart() { Id = "rId2" };
            tableParts1.Append(tablePart);
            worksheet.Append(tableParts1);

            worksheetPart.Worksheet = worksheet;
        }
    }
}
