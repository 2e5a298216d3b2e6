using System;
using System.Collections.Generic;
using System.Linq;
using JalleRio.Model;
using PingCastle.Healthcheck;
using PingCastle.Data;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;

namespace JalleRio
{
    /// <summary>
    /// Builds a multi-sheet spreadsheet workbook from the consolidated domain reports and the
    /// BU/Entity domain map. GenerateGroupReport is the only public entry point. It builds the
    /// trust graph into the nodes field, then calls one private generator per sheet in a fixed
    /// order. Each generator fills one WorksheetPart and attaches a single table to it.
    /// </summary>
    public class DomainReportGenerator : JalleRio.OfficeUtil.ExcelFileGenerator
    {
        public DomainsInformationAndStatistics BUEntityData { get; set; } // where domains and trusts are mapped to BU / Entity
        public PingCastleReportCollection<HealthcheckData> Consolidation { get; set; } // Overview file (containing all information on domain level)

        /// <summary>
        /// Trust graph built at the start of GenerateGroupReport. GetUnknownDomain enumerates it,
        /// so it must be filled before that call or the enumeration has nothing to walk.
        /// </summary>
        private GraphNodeCollection nodes;

        public DomainReportGenerator(
            DomainsInformationAndStatistics BUEntityData,
            PingCastleReportCollection<HealthcheckData> Consolidation)
        {
            this.BUEntityData = BUEntityData;
            this.Consolidation = Consolidation;
        }

        /// <summary>
        /// Counter shared by every sheet generator. Each table takes the current value for its
        /// relationship id and TablePart id, then increments it, so the first table is rId1, the
        /// second rId2, and so on across the workbook.
        /// </summary>
        int tableId = 1;

        public void GenerateGroupReport(string reportfilename)
        {
            // The graph is built from every consolidated report plus the configured entities, so
            // it holds both mapped domains and domains reached only through trusts.
            nodes = GraphNodeCollection.BuildModel(this.Consolidation, BUEntityData.DomainConfigurationData.Entities);
            foreach (OwnerInformation owner in BUEntityData.DomainConfigurationData.Entities)
            {
                // Locate is called once per configured domain before any sheet is written. Its
                // effect on the graph is what GetUnknownDomain later reads.
                nodes.Locate(owner.Domain);
            }
            // Create a spreadsheet document by supplying the filepath.
            // By default, AutoSave = true, Editable = true, and Type = xlsx.
            using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(reportfilename, SpreadsheetDocumentType.Workbook))
            {
                // Add a WorkbookPart to the document.
                WorkbookPart workbookpart = spreadsheetDocument.AddWorkbookPart();
                Workbook workbook = new Workbook();
                // The "r" prefix is the Open XML relationships namespace that the Sheet.Id
                // attributes below refer to.
                workbook.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");

                WorkbookStylesPart wbsp = workbookpart.AddNewPart<WorkbookStylesPart>();
                // The stylesheet is attached and saved before any worksheet is written, so the
                // style indexes used by the rows already exist.
                wbsp.Stylesheet = GenerateStylesheet();
                wbsp.Stylesheet.Save();

                // Add Sheets to the Workbook.
                Sheets sheets = new Sheets();
                workbook.Append(sheets);

                // Append a new worksheet and associate it with the workbook.
                workbookpart.Workbook = workbook;

                // Each Sheet.Id must equal the relationship id given to AddNewPart for its
                // WorksheetPart. The post-increment inside AddNewPart makes this work: for the
                // first sheet, Id and part are both "rId1", and sheetnumber becomes 2 for the next
                // sheet.
                uint sheetnumber = 1;
                Sheet sheet = new Sheet()
                {
                    Name = "BU",
                    SheetId = sheetnumber,
                    Id = "rId" + sheetnumber
                };
                sheets.Append(sheet);
                // Add a WorksheetPart to the WorkbookPart.
                WorksheetPart worksheetPartBU = workbookpart.AddNewPart<WorksheetPart>("rId" + sheetnumber++);
                // true selects the per-BU layout, which drops the Entity column.
                GenerateSheetBUOrEntity(true, worksheetPartBU);

                sheet = new Sheet()
                {
                    Name = "Entity",
                    SheetId = sheetnumber,
                    Id = "rId" + sheetnumber
                };
                sheets.Append(sheet);
                WorksheetPart worksheetPartEntity = workbookpart.AddNewPart<WorksheetPart>("rId" + sheetnumber++);
                // false selects the per-Entity layout, which keeps all twelve columns.
                GenerateSheetBUOrEntity(false, worksheetPartEntity);

                sheet = new Sheet()
                {
                    Name = "Domains",
                    SheetId = sheetnumber,
                    Id = "rId" + sheetnumber
                };
                sheets.Append(sheet);
                WorksheetPart worksheetPartDomain = workbookpart.AddNewPart<WorksheetPart>("rId" + sheetnumber++);
                GenerateSheetDomains(worksheetPartDomain);

                sheet = new Sheet()
                {
                    Name = "Trusts",
                    SheetId = sheetnumber,
                    Id = "rId" + sheetnumber
                };
                sheets.Append(sheet);
                WorksheetPart worksheetPartTrusts = workbookpart.AddNewPart<WorksheetPart>("rId" + sheetnumber++);
                GenerateSheetTrusts(worksheetPartTrusts);

                // Discovered AD is only added when the graph holds at least one domain absent from
                // the map, so that sheet never needs an empty-table placeholder row.
                ICollection<UnknowDomain> unknownDomains = GetUnknownDomain();

                if (unknownDomains.Count > 0)
                {
                    sheet = new Sheet()
                    {
                        Name = "Discovered AD",
                        SheetId = sheetnumber,
                        Id = "rId" + sheetnumber
                    };
                    sheets.Append(sheet);
                    WorksheetPart worksheetPartDiscovered = workbookpart.AddNewPart<WorksheetPart>("rId" + sheetnumber++);
                    GenerateSheetDiscoveredAD(worksheetPartDiscovered, unknownDomains);
                }

                // The Migrations sheet is created only when configured or SID-history-derived
                // migrations exist. Its sheet number follows the optional Discovered AD sheet, so
                // it may be 5 or 6.
                List<MigrationDetail> allMigrations = this.ComputeAllMigrations();
                if (allMigrations.Count > 0)
                {
                    sheet = new Sheet()
                    {
                        Name = "Migrations",
                        SheetId = sheetnumber,
                        Id = "rId" + sheetnumber
                    };
                    sheets.Append(sheet);
                    WorksheetPart worksheetPartMigrations = workbookpart.AddNewPart<WorksheetPart>("rId" + sheetnumber++);
                    GenerateSheetMigration(worksheetPartMigrations, allMigrations);
                }
            }

        }

        /// <summary>
        /// Writes either the BU or the Entity statistics table. BUOnly removes column index 1
        /// (Entity) from both the header and every data row, so the two stay aligned at eleven
        /// columns.
        /// </summary>
        private void GenerateSheetBUOrEntity(bool BUOnly, WorksheetPart worksheetPart)
        {
            Worksheet worksheet = new Worksheet();
            Columns columns = new Columns();
            // Only the first seven columns get explicit widths. Later columns keep the default
            // width.
            columns.Append(CreateColumnData(1, 1, 17.140625D));
            columns.Append(CreateColumnData(2, 2, 12.5703125D));
            columns.Append(CreateColumnData(3, 3, 17.42578125D));
            columns.Append(CreateColumnData(4, 4, 12.140625D));
            columns.Append(CreateColumnData(5, 5, 16.42578125D));
            columns.Append(CreateColumnData(6, 6, 12.140625D));
            columns.Append(CreateColumnData(7, 7, 12D));
            worksheet.Append(columns);

            SheetData sheetData = new SheetData();
            // The column order must match the property order used for each data row below.
            List<object> line = new List<object>() { "BU", "Entity", "Domain Number", "Script deployed", "Domain Exception", "Average Risk Level", "Trust Number", "Safe trust number", "Migration trust number", "Unsafe trust number", "Last update date", "First update date" };
            if (BUOnly)
            {
                line.RemoveAt(1);
            }
            sheetData.Append(GenerateRow(1, line));
            // The header reference is kept before line is reassigned per row. It is passed to the
            // table definition as the column list.
            List<object> header = line;

            List<BUStatistics> tab;
            if (BUOnly)
                tab = BUEntityData.BUStatistics;
            else
                tab = BUEntityData.EntityStatistics;
            // Sorts the list held by BUEntityData in place. The ordering comes from BUStatistics'
            // own comparison.
            tab.Sort();
            for (int i = 0; i < tab.Count; i++)
            {
                line = new List<object>() { tab[i].BU, tab[i].Entity, tab[i].DomainsCount, tab[i].DomainAudited, tab[i].DomainDerogation, tab[i].AverageScore, tab[i].TrustCount, tab[i].TrustSafe, tab[i].TrustMigration, tab[i].TrustUnsafe, tab[i].LastUpdate, tab[i].FirstUpdate };
                if (BUOnly)
                {
                    line.RemoveAt(1);
                }
                // Data rows start at spreadsheet row 2, right under the header in row 1.
                sheetData.Append(GenerateRow(2 + i, line));
            }

            // An empty list still yields a one-row table body, so the table range stays valid.
            if (tab.Count == 0)
            {
                sheetData.Append(GenerateRow(2, new List<object>() { "no BU configured" }));
            }

            worksheet.Append(sheetData);

            TableDefinitionPart tableDefinitionPart1 = worksheetPart.AddNewPart<TableDefinitionPart>("rId" + tableId);
            // The last argument is the last used row. For example, 3 statistics give rows 1–4 and
            // pass 4. An empty list passes 2 to cover the placeholder row.
            GenerateTableDefinitionPart1Content(tableDefinitionPart1, header, BUOnly ? "BU Stats" : "Entity Stats", tab.Count == 0 ? 2 : 1 + tab.Count);

            TableParts tableParts1 = new TableParts() { Count = (UInt32Value)1U };
            TablePart tablePart1 = new TablePart() { Id = "rId" + tableId++ };

            tableParts1.Append(tablePart1);

            worksheet.Append(tableParts1);

            worksheetPart.Worksheet = worksheet;
        }

        /// <summary>
        /// Writes one row per mapped domain, combining map data with the domain's consolidated
        /// report. A domain without a report gets fixed filler values so every row keeps the
        /// 19-column layout.
        /// </summary>
        private void GenerateSheetDomains(WorksheetPart worksheetPart)
        {
            Worksheet worksheet = new Worksheet();
            Columns columns = new Columns();
            columns.Append(CreateColumnData(1, 1, 17.140625D));
            columns.Append(CreateColumnData(2, 2, 12.5703125D));
            columns.Append(CreateColumnData(3, 3, 17.42578125D));
            columns.Append(CreateColumnData(4, 4, 12.140625D));
            columns.Append(CreateColumnData(5, 5, 16.42578125D));
            columns.Append(CreateColumnData(6, 6, 12.140625D));
            columns.Append(CreateColumnData(7, 7, 12D));
            worksheet.Append(columns);

            SheetData sheetData = new SheetData();
            List<object> line = new List<object>() { "BU", "Entity", "Domain", "Sid", "Has Report", "Security Risk Level", "Stale objects score", "privileged score", "trust score", "anomaly score", "Trust Number", "Safe trust number", "Migration trust number", "Unsafe trust number", "Last update date", "Version", "Status", "Contact", "Comment" };
            sheetData.Append(GenerateRow(1, line));
            List<object> header = line;

            // cpt holds the last written row number. It starts on the header row, so ++cpt gives 2
            // for the first data row.
            int cpt = 1;
            foreach (EntityMapDetail ownerInformation in this.BUEntityData.DomainConfigurationData.Entities)
            {
                // Out-of-scope and removed domains are left out of the sheet entirely.
                if (ownerInformation.Status == DomainStatus.OutOfScope || ownerInformation.Status == DomainStatus.Removed)
                    continue;
                // Entries whose domain name is the "<NoAD>" marker, in any letter case, are also
                // skipped.
                if (ownerInformation.Domain.DomainName.Equals("<NoAD>", StringComparison.InvariantCultureIgnoreCase))
                    continue;
                line = new List<object>() { ownerInformation.BU, ownerInformation.Entity, ownerInformation.Domain.DomainName, ownerInformation.Domain.DomainSID != null ? ownerInformation.Domain.DomainSID : "" };
                // A null result means no report exists for this domain. That case takes the filler
                // branch below.
                HealthcheckData domain = this.Consolidation.GetDomain(ownerInformation.Domain);
                if (domain != null)
                {
                    line.Add(true);
                    line.Add(domain.GlobalScore);
                    line.Add(domain.StaleObjectsScore);
                    line.Add(domain.PrivilegiedGroupScore);
                    line.Add(domain.TrustScore);
                    line.Add(domain.AnomalyScore);
                    // With no trust list the count is 0, matching the zero safe, migration and
                    // unsafe counters.
                    line.Add(domain.Trusts != null ? domain.Trusts.Count : 0);
                    int trustUnsafe = 0;
                    int trustSafe = 0;
                    int trustMigration = 0;
                    if (domain.Trusts != null)
                    {
                        // Each trust lands in exactly one of three counters, so their sum equals
                        // the trust count written above.
                        foreach (HealthCheckTrustData trust in domain.Trusts)
                        {
                            // A trust counts as migration if the direct domain/partner pair is a
                            // migration at the report's generation date. Otherwise it counts as
                            // migration if any domain known behind the trust forms a migration
                            // pair with the partner.
                            bool isMigration = this.BUEntityData.IsMigrationTrust(domain.GenerationDate, domain.Domain, trust.Domain);
                            if (!isMigration)
                            {
                                foreach (HealthCheckTrustDomainInfoData d in trust.KnownDomains)
                                {
                                    if (this.BUEntityData.IsMigrationTrust(domain.GenerationDate, d.Domain, trust.Domain))
                                    {
                                        isMigration = true;
                                        break;
                                    }
                                }
                            }
                            if (isMigration)
                            {
                                trustMigration++;
                            }
                            else
                            {
                                // A non-migration trust is safe unless its SID filtering result is
                                // exactly "No". Any other result, including values that are not
                                // "Yes", counts as safe.
                                if (TrustAnalyzer.GetSIDFiltering(trust) != "No")
                                {
                                    trustSafe++;
                                }
                                else
                                {
                                    trustUnsafe++;
                                }
                            }
                        }
                    }
                    // The order safe, migration, unsafe matches the header columns.
                    line.Add(trustSafe);
                    line.Add(trustMigration);
                    line.Add(trustUnsafe);

                    line.Add(domain.GenerationDate);
                    line.Add(domain.EngineVersion);
                }
                else
                {
                    // Filler for an unreported domain: Has Report false, 100 for all five scores,
                    // 0 for the four trust counts, and empty date and version. That is twelve
                    // values, the same count as the reported branch.
                    line.Add(false);
                    line.Add(100);
                    line.Add(100);
                    line.Add(100);
                    line.Add(100);
                    line.Add(100);
                    line.Add(0);
                    line.Add(0);
                    line.Add(0);
                    line.Add(0);
                    line.Add("");
                    line.Add("");
                }
                // Status is written as its numeric enum value, a hyphen, then its friendly name.
                // An enum value of 3 yields "3-" followed by that status's name.
                line.Add(((int)ownerInformation.Status) + "-" + ownerInformation.Status.ToFriendlyName());
                line.Add(ownerInformation.Contact);
                line.Add(ownerInformation.Comment);

                sheetData.Append(GenerateRow(++cpt, line));
            }

            // cpt still equal to 1 means no domain row was written. A placeholder then fills row
            // 2, so the table passed cpt = 2 stays valid.
            if (cpt == 1)
            {
                sheetData.Append(GenerateRow(++cpt, new List<object>() { "no BU configured" }));
            }

            worksheet.Append(sheetData);

            TableDefinitionPart tableDefinitionPart1 = worksheetPart.AddNewPart<TableDefinitionPart>("rId" + tableId);
            // cpt is the last used row and becomes the table's extent.
            GenerateTableDefinitionPart1Content(tableDefinitionPart1, header, "Domains", cpt);
            TableParts tableParts2 = new TableParts() { Count = (UInt32Value)1U };
            TablePart tablePart2 = new TablePart() { Id = "rId" + tableId++ };

            tableParts2.Append(tablePart2);

            worksheet.Append(tableParts2);
            worksheetPart.Worksheet = worksheet;
        }

        /// <summary>
        /// Lists every trust of every in-scope mapped domain that has a report. Each trust becomes
        /// one row that carries the owning domain's BU, Entity and SID.
        /// </summary>
        private void GenerateSheetTrusts(WorksheetPart worksheetPart)
        {
            Worksheet worksheet = new Worksheet();
            Columns columns = new Columns();
            columns.Append(CreateColumnData(1, 1, 17.140625D));
            columns.Append(CreateColumnData(2, 2, 12.5703125D));
            columns.Append(CreateColumnData(3, 3, 17.42578125D));
            columns.Append(CreateColumnData(4, 4, 12.140625D));
            columns.Append(CreateColumnData(5, 5, 16.42578125D));
            columns.Append(CreateColumnData(6, 6, 12.140625D));
            columns.Append(CreateColumnData(7, 7, 12D));
            worksheet.Append(columns);

            SheetData sheetData = new SheetData();
            List<object> line = new List<object>() { "BU", "Entity", "Domain", "Sid", "Trust Partner", "Trust Partner Sid", "Type", "Attribut", "Direction", "SID Filtering active", "Creation Date", "Is Active" };
            sheetData.Append(GenerateRow(1, line));
            List<object> header = line;

            int cpt = 1;
            foreach (EntityMapDetail ownerInformation in this.BUEntityData.DomainConfigurationData.Entities)
            {
                if (ownerInformation.Status == DomainStatus.OutOfScope || ownerInformation.Status == DomainStatus.Removed)
                    continue;
                if (ownerInformation.Domain.DomainName.Equals("<NoAD>", StringComparison.InvariantCultureIgnoreCase))
                    continue;
                HealthcheckData domain = this.Consolidation.GetDomain(ownerInformation.Domain);
                // Domains without a report, or with a null trust list, contribute no rows.
                if (domain != null && domain.Trusts != null)
                {
                    foreach (HealthCheckTrustData trust in domain.Trusts)
                    {
                        string SIDfiltering = TrustAnalyzer.GetSIDFiltering(trust);
                        // The SID filtering column shows "Migration" when the owner domain and
                        // trust partner form a migration pair at the report date. Unlike the
                        // Domains sheet, domains known behind the trust are not checked here.
                        // Otherwise the column shows the raw SID filtering result.
                        line = new List<object>() { ownerInformation.BU, ownerInformation.Entity, ownerInformation.Domain.DomainName, ownerInformation.Domain.DomainSID != null ? ownerInformation.Domain.DomainSID : "", trust.TrustPartner, trust.SID, TrustAnalyzer.GetTrustType(trust.TrustType), TrustAnalyzer.GetTrustAttribute(trust.TrustAttributes), TrustAnalyzer.GetTrustDirection(trust.TrustDirection), this.BUEntityData.IsMigrationTrust(domain.GenerationDate, ownerInformation.Domain, trust.Domain) ? "Migration" : SIDfiltering, trust.CreationDate, trust.IsActive };
                        sheetData.Append(GenerateRow(++cpt, line));
                    }

                }
            }

            // If no mapped domain has any trust, the placeholder row keeps the table valid. It
            // points readers to the Discovered AD sheet.
            if (cpt == 1)
            {
                sheetData.Append(GenerateRow(++cpt, new List<object>() { "no trusts found matching a domain linked to a BU - check the sheet Discovered AD for other trusts" }));
            }

            worksheet.Append(sheetData);

            TableDefinitionPart tableDefinitionPart1 = worksheetPart.AddNewPart<TableDefinitionPart>("rId" + tableId);
            GenerateTableDefinitionPart1Content(tableDefinitionPart1, header, "Trusts", cpt);
            TableParts tableParts2 = new TableParts() { Count = (UInt32Value)1U };
            TablePart tablePart2 = new TablePart() { Id = "rId" + tableId++ };

            tableParts2.Append(tablePart2);

            worksheet.Append(tableParts2);
            worksheetPart.Worksheet = worksheet;
        }

        /// <summary>
        /// Lists graph domains absent from the map, with the BU and Entity guessed by
        /// GetUnknownDomain. The caller only invokes this with a non-empty collection.
        /// </summary>
        private void GenerateSheetDiscoveredAD(WorksheetPart worksheetPart, ICollection<DomainReportGenerator.UnknowDomain> unknownDomains)
        {
            Worksheet worksheet = new Worksheet();
            Columns columns = new Columns();
            columns.Append(CreateColumnData(1, 1, 17.140625D));
            columns.Append(CreateColumnData(2, 2, 12.5703125D));
            columns.Append(CreateColumnData(3, 3, 17.42578125D));
            columns.Append(CreateColumnData(4, 4, 12.140625D));
            columns.Append(CreateColumnData(5, 5, 16.42578125D));
            columns.Append(CreateColumnData(6, 6, 12.140625D));
            columns.Append(CreateColumnData(7, 7, 12D));
            worksheet.Append(columns);

            SheetData sheetData = new SheetData();
            List<object> line = new List<object>() { "Discovered AD", "SID", "Probable BU assignment", "Probable Entity assignment", "Comment" };

            sheetData.Append(GenerateRow(1, line));
            List<object> header = line;

            int cpt = 1;
            foreach (UnknowDomain d in unknownDomains)
            {
                // A null SID becomes an empty string. BU, Entity and Comment are written as
                // GetUnknownDomain left them, and Comment may be null.
                line = new List<object>() { d.Domain.DomainName, d.Domain.DomainSID != null ? d.Domain.DomainSID : "", d.BU, d.Entity, d.Comment };

                sheetData.Append(GenerateRow(++cpt, line));
            }

            worksheet.Append(sheetData);

            TableDefinitionPart tableDefinitionPart1 = worksheetPart.AddNewPart<TableDefinitionPart>("rId" + tableId);
            GenerateTableDefinitionPart1Content(tableDefinitionPart1, header, "Discovered AD", cpt);
            TableParts tableParts2 = new TableParts() { Count = (UInt32Value)1U };
            TablePart tablePart2 = new TablePart() { Id = "rId" + tableId++ };

            tableParts2.Append(tablePart2);

            worksheet.Append(tableParts2);
            worksheetPart.Worksheet = worksheet;
        }

        /// <summary>
        /// Row model for one unmapped domain. BU and Entity hold either a guessed assignment or the
        /// "No idea" default.
        /// </summary>
        private class UnknowDomain
        {
            public DomainKey Domain { get; set; }
            public string BU { get; set; }
            public string Entity { get; set; }
            public string Comment { get; set; }
        }

        /// <summary>
        /// Writes one row per migration from ComputeAllMigrations: configured entries first, then
        /// those inferred from SID history.
        /// </summary>
        private void GenerateSheetMigration(WorksheetPart worksheetPart, List<MigrationDetail> allMigrations)
        {
            Worksheet worksheet = new Worksheet();
            Columns columns = new Columns();
            columns.Append(CreateColumnData(1, 1, 17.140625D));
            columns.Append(CreateColumnData(2, 2, 12.5703125D));
            columns.Append(CreateColumnData(3, 3, 17.42578125D));
            columns.Append(CreateColumnData(4, 4, 12.140625D));
            columns.Append(CreateColumnData(5, 5, 16.42578125D));
            columns.Append(CreateColumnData(6, 6, 12.140625D));
            columns.Append(CreateColumnData(7, 7, 12D));
            worksheet.Append(columns);

            SheetData sheetData = new SheetData();
            List<object> line = new List<object>() { "Source Domain", "Source Domain SID", "Target Domain", "Target Domain SID", "Start migration", "End migration", "Comment" };

            sheetData.Append(GenerateRow(1, line));
            List<object> header = line;

            int cpt = 1;
            foreach (MigrationDetail d in allMigrations)
            {
                // Only the date part of the start and end DateTime values is written, so any time
                // of day is dropped.
                line = new List<object>() { d.Source.DomainName, d.Source.DomainSID != null ? d.Source.DomainSID : "", d.Target.DomainName, d.Target.DomainSID != null ? d.Target.DomainSID : "", d.StartMigration.Date, d.EndMigration.Date, d.Comment };

                sheetData.Append(GenerateRow(++cpt, line));
            }

            worksheet.Append(sheetData);

            TableDefinitionPart tableDefinitionPart1 = worksheetPart.AddNewPart<TableDefinitionPart>("rId" + tableId);
            GenerateTableDefinitionPart1Content(tableDefinitionPart1, header, "Migrations", cpt);
            TableParts tableParts2 = new TableParts() { Count = (UInt32Value)1U };
            TablePart tablePart2 = new TablePart() { Id = "rId" + tableId++ };

            tableParts2.Append(tablePart2);

            worksheet.Append(tableParts2);
            worksheetPart.Worksheet = worksheet;
        }

        /// <summary>
        /// Linear scan over the map. It returns the first entry whose domain compares equal through
        /// DomainKey's == operator, or null when none matches.
        /// </summary>
        private EntityMapDetail GetEntity(DomainKey Domain)
        {
            foreach (EntityMapDetail owner in this.BUEntityData.DomainConfigurationData.Entities)
            {
                if (owner.Domain == Domain)
                    return owner;
            }
            return null;
        }

        /// <summary>
        /// Collects graph nodes whose domain is not in the map and derives a probable BU and Entity
        /// for each. The work is quadratic in the number of nodes: map lookups run per trust, and a
        /// full pass over the graph looks for duplicate names.
        /// </summary>
        private ICollection<UnknowDomain> GetUnknownDomain()
        {
            List<UnknowDomain> result = new List<UnknowDomain>();
            // add special domain which are not listed in the domain map file
            foreach (GraphNode node in this.nodes)
            {
                EntityMapDetail matchingOwner = GetEntity(node.Domain);
                if (matchingOwner == null)
                {

                    UnknowDomain d = new UnknowDomain();
                    // The object is added to the result before it is filled in. It is a reference,
                    // so the assignments below still show up in the returned list.
                    result.Add(d);
                    d.Domain = node.Domain;
                    d.BU = "No idea";
                    d.Entity = "No idea";
                    // The guess comes from the first trusted domain, in dictionary key order, that
                    // is mapped. For example, an unmapped domain trusting a mapped one in BU X
                    // takes BU X with comment "Guessed from" plus that key's text. With no mapped
                    // partner, "No idea" stays and Comment stays null.
                    foreach (DomainKey trust in node.Trusts.Keys)
                    {
                        matchingOwner = GetEntity(trust);
                        if (matchingOwner != null)
                        {
                            d.BU = matchingOwner.BU;
                            d.Entity = matchingOwner.Entity;
                            d.Comment = "Guessed from " + trust.ToString();
                            break;
                        }
                    }
                    // Compares against every other node. A name clash with a different domain
                    // prepends a marker to the comment. If no guess was made, concatenation with
                    // the null comment leaves just the marker.
                    foreach (GraphNode node2 in this.nodes)
                    {
                        if (node2 == node)
                            continue;
                        if (DomainKey.IsDuplicateNameButNotDuplicateDomain(node2.Domain, node.Domain))
                        {
                            d.Comment = "[Duplicate domain name detected] " + d.Comment;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Starts from a new list copied from the configured migrations, so adding inferred entries
        /// does not change the configuration's own list.
        /// </summary>
        private List<MigrationDetail> ComputeAllMigrations()
        {
            List<MigrationDetail> allMigrations = new List<MigrationDetail>(this.BUEntityData.DomainConfigurationData.Migrations);
            foreach (HealthcheckData data in this.Consolidation)
            {
                if (data.UserAccountData != null && data.UserAccountData.ListDomainSidHistory != null)
                {
                    foreach (HealthcheckSIDHistoryData hsh in data.UserAccountData.ListDomainSidHistory)
                    {
                        // SID history entries whose friendly name still starts with the domain SID
                        // prefix S-1-5-21 are skipped. Only entries resolved to a name become
                        // migrations.
                        if (!hsh.FriendlyName.StartsWith("S-1-5-21", StringComparison.InvariantCultureIgnoreCase))
                        {
                            MigrationDetail md = new MigrationDetail();
                            // An inferred migration runs from the SID history's source domain into
                            // the domain the report was taken from. Its window spans the first and
                            // last dates seen in that history.
                            md.Source = hsh.Domain;
                            md.Target = data.Domain;
                            md.StartMigration = hsh.FirstDate;
                            md.EndMigration = hsh.LastDate;
                            md.Comment = "Autocreated from " + data.DomainFQDN + " data";
                            // Duplicates are filtered with List.Contains, so whether two entries
                            // match depends on MigrationDetail's equality. Configured entries come
                            // first and win over inferred ones.
                            if (!allMigrations.Contains(md))
                            {
                                allMigrations.Add(md);
                            }
                        }
                    }
                }
            }
            return allMigrations;
        }
    }
}
