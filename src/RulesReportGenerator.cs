/*
 * Builds Excel workbooks describing the risk rules of report type T. GenerateRulesDescription
 * writes to a stream a single sheet listing every rule in RuleSet<T>.Rules with its metadata.
 * GenerateRulesReport writes to a file and adds a second sheet listing each matched rule of each
 * consolidated report, tagged with the business unit, entity and status from the domain
 * configuration. Both entry points set up the workbook the same way. Each sheet method ends by
 * attaching a single table over its rows, and the table ids come from the shared tableId counter.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Table = DocumentFormat.OpenXml.Spreadsheet.Table;
using JalleRio.Model;
using DocumentFormat.OpenXml;
using PingCastle.Data;
using PingCastle.Rules;
using PingCastle.Healthcheck;
using System.IO;

namespace JalleRio
{
    public class RulesReportGenerator<T> : OfficeUtil.ExcelFileGenerator where T : IPingCastleReport, IRiskEvaluation
    {
        /// <summary>
        /// Supplies the Entities that map each report's domain to BU, entity and status on the
        /// Rules Matched sheet.
        /// </summary>
        public IDomainConfiguration DomainConfigurationData { get; set; }

        /// <summary>
        /// Reports whose risk rules fill the Rules Matched sheet, one row per HealthcheckRiskRule.
        /// </summary>
        public PingCastleReportCollection<T> Consolidation { get; set; }

        /// <summary>
        /// Relationship id for the next table part; it advances after each sheet's table and is
        /// never reset, so a second generate call on the same instance continues numbering from
        /// where the first stopped.
        /// </summary>
        private int tableId = 1;

        public RulesReportGenerator(IDomainConfiguration domainConfiguration, PingCastleReportCollection<T> Consolidation)
        {
            this.DomainConfigurationData = domainConfiguration;
            this.Consolidation = Consolidation;
        }


        /// <summary>
        /// Leaves DomainConfigurationData and Consolidation null, which suits
        /// GenerateRulesDescription; GenerateRulesReport reads both while building the Rules
        /// Matched sheet.
        /// </summary>
        public RulesReportGenerator()
        {
        }

        /// <summary>
        /// The using block disposes the package when it ends, which writes the finished workbook
        /// into report.
        /// </summary>
        public void GenerateRulesDescription(Stream report)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(report, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();
                Workbook workbook = new Workbook();
                // Declares the r prefix used by relationship attributes such as the sheet Id
                // values set below.
                workbook.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                WorkbookStylesPart stylesheetPart = workbookPart.AddNewPart<WorkbookStylesPart>();
                stylesheetPart.Stylesheet = GenerateStylesheet();
                stylesheetPart.Stylesheet.Save();
                Sheets sheets = new Sheets();
                workbook.Append(sheets);
                // Sheets was appended before the workbook is attached, and later Append calls on
                // sheets change that same object, so the sheet entries added below still end up in
                // the saved workbook.
                workbookPart.Workbook = workbook;
                // i numbers the sheets from 1. Each Sheet gets SheetId i and Id "rId"+i, and its
                // worksheet part is added under that same relationship id before i advances, which
                // is what ties each sheet entry to its part.
                uint i = 1;

                // first worksheet
                Sheet sheet1 = new Sheet() { Name = "Rules Explanation", SheetId = i, Id = "rId" + i };
                sheets.Append(sheet1);
                WorksheetPart worksheetPart1 = workbookPart.AddNewPart<WorksheetPart>("rId" + i++);
                GenerateSheetRulesExplanation(worksheetPart1);
            }
        }

        /// <summary>
        /// Same setup as GenerateRulesDescription, but it writes to a file path and adds the Rules
        /// Matched sheet second, as SheetId 2 with relationship rId2.
        /// </summary>
        public void GenerateRulesReport(string reportfilename)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(reportfilename, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();
                Workbook workbook = new Workbook();
                workbook.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                WorkbookStylesPart stylesheetPart = workbookPart.AddNewPart<WorkbookStylesPart>();
                stylesheetPart.Stylesheet = GenerateStylesheet();
                stylesheetPart.Stylesheet.Save();
                Sheets sheets = new Sheets();
                workbook.Append(sheets);
                workbookPart.Workbook = workbook;
                uint i = 1;

                // first worksheet
                Sheet sheet1 = new Sheet() { Name = "Rules Explanation", SheetId = i, Id = "rId" + i };
                sheets.Append(sheet1);
                WorksheetPart worksheetPart1 = workbookPart.AddNewPart<WorksheetPart>("rId" + i++);
                GenerateSheetRulesExplanation(worksheetPart1);
                Sheet sheet2 = new Sheet() { Name = "Rules Matched", SheetId = i, Id = "rId" + i };
                sheets.Append(sheet2);
                WorksheetPart worksheetPart2 = workbookPart.AddNewPart<WorksheetPart>("rId" + i++);
                GenerateSheetRulesMatched(worksheetPart2);
            }
        }

        // Generates content of worksheetPart.
        private void GenerateSheetRulesMatched(WorksheetPart worksheetPart)
        {
            Worksheet worksheet = new Worksheet();
            Columns columns = new Columns();
            columns.Append(CreateColumnData(1, 1, 30));
            columns.Append(CreateColumnData(2, 2, 30));
            columns.Append(CreateColumnData(3, 3, 18));
            columns.Append(CreateColumnData(4, 4, 38));
            columns.Append(CreateColumnData(5, 5, 13));
            columns.Append(CreateColumnData(6, 6, 18));
            columns.Append(CreateColumnData(7, 7, 28));
            columns.Append(CreateColumnData(8, 8, 9));
            columns.Append(CreateColumnData(9, 9, 89));
            columns.Append(CreateColumnData(10, 10, 89));
            worksheet.Append(columns);
            SheetData sheetData = new SheetData();
            List<object> headers = new List<object>() {
                                   "BU", "Entity", "Status", "FQDN", "Sid", "Category", "Model", "RiskId", "Points", "Description", "Rationale" };
            sheetData.Append(GenerateRow(1, headers));
            // i tracks the last row number written. The header is row 1 and each data row
            // pre-increments i, so after the loop i is the table's last row; with no data rows it
            // stays 1.
            int i = 1;
            foreach (var item in Consolidation)
            {
                EntityMapDetail mapDetail = null;
                // The first entity whose Domain equals the report's domain wins; if that owner is
                // not an EntityMapDetail, the cast yields null and the row's BU, Entity and Status
                // cells are left empty.
                foreach (OwnerInformation owner in DomainConfigurationData.Entities)
                {
                    if (owner.Domain == item.Domain)
                    {
                        mapDetail = owner as EntityMapDetail;
                        break;
                    }
                }
                // Domains marked Removed or OutOfScope are left out entirely, while domains with
                // no entity entry are still listed with blank ownership cells.
                if (mapDetail != null && (mapDetail.Status == DomainStatus.Removed || mapDetail.Status == DomainStatus.OutOfScope))
                    continue;
                if (item.AllRiskRules == null)
                    continue;
                foreach (var rule in item.AllRiskRules)
                {
                    // Only HealthcheckRiskRule carries the Category and Model written below; any
                    // other rule type is skipped.
                    HealthcheckRiskRule hcrr = rule as HealthcheckRiskRule;
                    if (hcrr == null)
                        continue;
                    // Status renders as its numeric value, a hyphen and its friendly name; for
                    // example, a status with value 2 shows as "2-" followed by that name. The
                    // Description cell is looked up from RuleSet<T> by RiskId.
                    List<object> row = new List<object>() { mapDetail == null ? String.Empty : mapDetail.BU,
                                                    mapDetail == null ? String.Empty : mapDetail.Entity,
                                                    mapDetail == null ? String.Empty : ((int)mapDetail.Status).ToString() + "-" + mapDetail.Status.ToFriendlyName(),
                                                    item.Domain.DomainName,
                                                    item.Domain.DomainSID,
                                                    hcrr.Category.ToString(),
                                                    hcrr.Model.ToString(),
                                                    hcrr.RiskId,
                                                    hcrr.Points,
                                                    RuleSet<T>.GetRuleDescription(hcrr.RiskId),
                                                    hcrr.Rationale
                                                    
                    };
                    sheetData.Append(GenerateRow(++i, row));
                }
            }
            worksheet.Append(sheetData);
            // The table part is added under "rId"+tableId within this worksheet, and the TablePart
            // below refers to that same id before tableId moves on.
            TableDefinitionPart tableDefinitionPart1 = worksheetPart.AddNewPart<TableDefinitionPart>("rId" + tableId);
            // i is passed as the last row, so the table spans the header plus every data row
            // written.
            GenerateTableDefinitionPart1Content(tableDefinitionPart1, headers, "Rules Matched", i);
            TableParts tableParts1 = new TableParts() { Count = (UInt32Value)1U };
            TablePart tablePart = new TablePart() { Id = "rId" + tableId++ };
            tableParts1.Append(tablePart);
            worksheet.Append(tableParts1);
            worksheetPart.Worksheet = worksheet;

        }

        // Generates content of worksheetPart.
        private void GenerateSheetRulesExplanation(WorksheetPart worksheetPart)
        {
            Worksheet worksheet = new Worksheet();
            Columns columns = new Columns();
            columns.Append(CreateColumnData(1, 1, 28));
            columns.Append(CreateColumnData(2, 2, 78));
            columns.Append(CreateColumnData(3, 3, 18));
            columns.Append(CreateColumnData(4, 4, 18));
            columns.Append(CreateColumnData(5, 5, 18));
            columns.Append(CreateColumnData(6, 6, 30));
            columns.Append(CreateColumnData(7, 7, 67));
            columns.Append(CreateColumnData(8, 8, 67));
            columns.Append(CreateColumnData(9, 9, 67));
            columns.Append(CreateColumnData(10, 10, 67));
            worksheet.Append(columns);
            SheetData sheetData = new SheetData();
            List<object> headers = new List<object>() {
                    "ID", "Title", "Category", "Model", "Introduced in", "Points", "Description","Technical explanation","Solution","Documentation",};
            sheetData.Append(GenerateRow(1, headers));
            int i = 1;
            foreach (var item in RuleSet<T>.Rules)
            {
                string version = string.Empty;
                // The inherit flag is true, so an attribute placed on a base rule class also
                // counts. Only the first attribute found is read, and a rule without one gets an
                // empty "Introduced in" cell.
                object[] attrs = item.GetType().GetCustomAttributes(typeof(RuleIntroducedInAttribute), true);
                if (attrs != null && attrs.Length > 0)
                {
                    version = ((RuleIntroducedInAttribute)attrs[0]).Version.ToString();
                }
                // The Points column holds the text from GetComputationModelString rather than a
                // number.
                List<object> row = new List<object>() { item.RiskId, 
                                        item.Title, 
                                        item.Category.ToString(),
                                        item.Model.ToString(),
                                        version,
                                        item.GetComputationModelString(),
                                        item.Description,
                                        item.TechnicalExplanation,
                                        item.Solution,
                                        item.Documentation
                };
                sheetData.Append(GenerateRow(++i, row));
            }
            worksheet.Append(sheetData);
            // Same table attachment as on the Rules Matched sheet; when both sheets are built in
            // one call, this sheet is generated first and so takes the lower tableId.
            TableDefinitionPart tableDefinitionPart1 = worksheetPart.AddNewPart<TableDefinitionPart>("rId" + tableId);
            GenerateTableDefinitionPart1Content(tableDefinitionPart1, headers, "Rules Explanation", i);
            TableParts tableParts1 = new TableParts() { Count = (UInt32Value)1U };
            TablePart tablePart = new TablePart() { Id = "rId" + tableId++ };
            tableParts1.Append(tablePart);
            worksheet.Append(tableParts1);
            worksheetPart.Worksheet = worksheet;

        }
    }
}
