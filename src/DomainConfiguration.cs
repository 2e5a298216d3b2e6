/*
 * Reads the group configuration workbook into three lists: owner entries per domain, migrations
 * between domains with their validity window, and rule exceptions with theirs. Load reads the
 * Domains, Migrations and Exceptions sheets in that order, each through the inherited sheet reader
 * into a DataTable, and hands each table to its own row parser. A sheet lacking its key columns
 * stops the load with an exception. After the document is closed, CheckData cross-checks the lists
 * and only prints warnings. When there is no workbook, LoadWithoutConfigurationFile builds
 * placeholder entries from the reports themselves.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using PingCastle.Data;
using PingCastle.Healthcheck;
using JalleRio.Model;
using JalleRio.OfficeUtil;

namespace JalleRio
{
    public class DomainConfiguration : ExcelFileReader, IDomainConfiguration
	{
        public OwnerInformationReferences Entities { get; set; }

        public List<MigrationDetail> Migrations { get; set; }

        public List<ExceptionDetail> Exceptions { get; set; }

        /// <summary>
        /// Private, so instances come only from the Load methods or LoadWithoutConfigurationFile.
        /// </summary>
        private DomainConfiguration()
        {
        }

        /// <summary>
        /// Fails early with InvalidOperationException naming the full path when the file is absent.
        /// Otherwise it reads the file through a read-only stream that is disposed once loading
        /// returns.
        /// </summary>
        public static IDomainConfiguration Load(string inputfile)
        {
            string filepath = new FileInfo(inputfile).FullName;
            if (!new FileInfo(inputfile).Exists)
            {
                throw new InvalidOperationException("The file " + filepath + " doesn't exist");
            }
            using (Stream input = new FileStream(inputfile, FileMode.Open, FileAccess.Read))
            {
                return Load(input);
            }
        }
        
        /// <summary>
        /// Entities, Migrations and Exceptions are all set before CheckData runs, since CheckData
        /// walks the lists built here.
        /// </summary>
        public static IDomainConfiguration Load(Stream inputStream)
        {
            DomainConfiguration conf = new DomainConfiguration();
            // The false argument opens the workbook read-only.
            using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Open(inputStream, false))
            {
                WorkbookPart workbookPart = spreadsheetDocument.WorkbookPart;
                WorksheetPart worksheetPart = conf.GetWorksheetPart(workbookPart, "Domains");
                DataTable dt = conf.ReadData(spreadsheetDocument, worksheetPart);
                conf.Entities = conf.LoadDomains(dt);

                worksheetPart = conf.GetWorksheetPart(workbookPart, "Migrations");
                dt = conf.ReadData(spreadsheetDocument, worksheetPart);
                conf.Migrations = conf.LoadMigrations(dt);

                worksheetPart = conf.GetWorksheetPart(workbookPart, "Exceptions");
                dt = conf.ReadData(spreadsheetDocument, worksheetPart);
                conf.Exceptions = conf.LoadExceptions(dt);
            }
            // Runs after the using block because it needs only the parsed lists, not the document.
            conf.CheckData();
            return conf;
        }

        /// <summary>
        /// Makes one Active entry per report, keyed by the report's domain, with placeholder text
        /// for BU, entity and contact. Migrations and exceptions start as empty lists, so later
        /// loops over them run zero times. Every entry shares the same BU and entity text, so the
        /// statistics put all these domains into a single group.
        /// </summary>
        public static IDomainConfiguration LoadWithoutConfigurationFile(IEnumerable<HealthcheckData> Consolidation)
        {
            DomainConfiguration conf = new DomainConfiguration();
            conf.Entities = new OwnerInformationReferences();
            conf.Migrations = new List<MigrationDetail>();
            conf.Exceptions = new List<ExceptionDetail>();
            foreach (HealthcheckData data in Consolidation)
            {
                EntityMapDetail emd = new EntityMapDetail();
                conf.Entities.Add(emd);
                emd.BU = "To be defined";
                emd.Entity = "To be defined";
                emd.Domain = data.Domain;                
                emd.Contact = "To be defined";
                emd.Comment = "to do: generate a configuration file with --group-conso-template";
                emd.Status = DomainStatus.Active;
            }
            return conf;
        }

        /// <summary>
        /// Each row becomes one EntityMapDetail keyed by DomainKey.Create from the Domain and SID
        /// cells. A column absent from the sheet passes null, and at least one of the two must
        /// exist. Optional columns that are missing leave their property unset.
        /// </summary>
        private OwnerInformationReferences LoadDomains(DataTable domains)
        {
            if (!domains.Columns.Contains("Domain") && !domains.Columns.Contains("SID"))
            {
                throw new ApplicationException("One of the column 'Domain' or 'SID' must be present in the Domains sheet");
            }
            // Row counter for error messages; it is incremented before each row, so the first data
            // row is reported as 2.
            int pos = 1;
            OwnerInformationReferences resultat = new OwnerInformationReferences();
            try
            {
                foreach (DataRow row in domains.Rows)
                {
                    pos++;
                    // Added before its cells are read, so the result holds one entry per row,
                    // blank rows included.
                    EntityMapDetail emd = new EntityMapDetail();
                    resultat.Add(emd);
                    string Domain = null;
                    string SID = null;
                    if (domains.Columns.Contains("Domain"))
                    {
                        Domain = GetCell(row, "Domain");
                    }
                    if (domains.Columns.Contains("SID"))
                    {
                        SID = GetCell(row, "SID");
                    }
                    emd.Domain = DomainKey.Create(Domain, SID);
                    if (domains.Columns.Contains("BU"))
                    {
                        emd.BU = GetCell(row, "BU");
                    }
                    if (domains.Columns.Contains("Entity"))
                    {
                        emd.Entity = GetCell(row, "Entity");
                    }
                    if (domains.Columns.Contains("Contact"))
                    {
                        emd.Contact = GetCell(row, "Contact");
                    }
                    if (domains.Columns.Contains("Comment"))
                    {
                        emd.Comment = GetCell(row, "Comment");
                    }
                    if (domains.Columns.Contains("Status"))
                    {
                        // An empty Status cell falls back to Active, but a sheet with no Status
                        // column leaves Status at its default value.
                        string cell = GetCell(row, "Status");
                        if (string.IsNullOrEmpty(cell))
                        {
                            System.Diagnostics.Trace.WriteLine("domain without status. Defaulting to Active");
                            emd.Status = DomainStatus.Active;
                        }
                        else
                        {
                            // Only the text before the first dash is parsed as an integer and cast
                            // to DomainStatus. A cell "2-Text" yields (DomainStatus)2, as does a
                            // plain "2". Text with no leading number falls back to Active, like an
                            // empty cell.
                            int value;
                            int dash = cell.IndexOf('-');
                            if (int.TryParse(dash >= 0 ? cell.Substring(0, dash) : cell, out value))
                            {
                                emd.Status = (DomainStatus)value;
                            }
                            else
                            {
                                System.Diagnostics.Trace.WriteLine("domain without status. Defaulting to Active");
                                emd.Status = DomainStatus.Active;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The row number goes to both the trace and the console, then the original
                // exception is rethrown unchanged.
                System.Diagnostics.Trace.WriteLine("Happened on row " + pos);
                Console.WriteLine("Happened on row " + pos);
                throw;
            }
            return resultat;
        }

        /// <summary>
        /// Each row needs a source and a target, each given by domain name, SID or both; a sheet
        /// offering neither form for either end is rejected up front.
        /// </summary>
        private List<MigrationDetail> LoadMigrations(DataTable migrations)
        {
            if (!migrations.Columns.Contains("Source Domain") && !migrations.Columns.Contains("Source SID"))
            {
                throw new ApplicationException("One of the column 'Source Domain' or 'Source SID' must be present in the Migrations sheet");
            }
            if (!migrations.Columns.Contains("Target Domain") && !migrations.Columns.Contains("Target SID"))
            {
                throw new ApplicationException("One of the column 'Target Domain' or 'Target SID' must be present in the Migrations sheet");
            }

            List<MigrationDetail> resultat = new List<MigrationDetail>();
            int pos = 1;
            try
            {
                foreach (DataRow row in migrations.Rows)
                {
                    pos++;
                    MigrationDetail md = new MigrationDetail();
                    resultat.Add(md);
                    string SourceDomain = null;
                    string SourceSID = null;
                    if (migrations.Columns.Contains("Source Domain"))
                    {
                        SourceDomain = GetCell(row, "Source Domain");
                    }
                    if (migrations.Columns.Contains("Source SID"))
                    {
                        SourceSID = GetCell(row, "Source SID");
                    }
                    md.Source = DomainKey.Create(SourceDomain, SourceSID);
                    string TargetDomain = null;
                    string TargetSID = null;
                    if (migrations.Columns.Contains("Target Domain"))
                    {
                        TargetDomain = GetCell(row, "Target Domain");
                    }
                    if (migrations.Columns.Contains("Target SID"))
                    {
                        TargetSID = GetCell(row, "Target SID");
                    }
                    md.Target = DomainKey.Create(TargetDomain, TargetSID);

                    // These defaults make the window open-ended: with no parseable date, the
                    // migration counts from DateTime.MinValue to DateTime.MaxValue.
                    md.StartMigration = DateTime.MinValue;
                    md.EndMigration = DateTime.MaxValue;
                    // Date cells are read as numeric spreadsheet serial text and converted with
                    // FromOADate, so "45000.5" means noon of that serial day. Text that does not
                    // parse as a double keeps the default.
                    double oaValue;
                    if (migrations.Columns.Contains("Start migration")
                        && double.TryParse(GetCell(row, "Start migration"), out oaValue))
                    {
                        md.StartMigration = DateTime.FromOADate(oaValue);
                    }
                    if (migrations.Columns.Contains("End Migration")
                        && double.TryParse(GetCell(row, "End migration"), out oaValue))
                    {
                        md.EndMigration = DateTime.FromOADate(oaValue);
                    }

                    if (migrations.Columns.Contains("Comment"))
                    {
                        md.Comment = GetCell(row, "Comment");
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Happened on row " + pos);
                Console.WriteLine("Happened on row " + pos);
                throw;
            }
            return resultat;
        }

        /// <summary>
        /// Same shape as the Migrations reader: a key per row, optional Rule and Comment, and an
        /// exception window that defaults to all time.
        /// </summary>
        private List<ExceptionDetail> LoadExceptions(DataTable exceptions)
        {
            if (!exceptions.Columns.Contains("Domain") && !exceptions.Columns.Contains("SID"))
            {
                throw new ApplicationException("One of the column 'Domain' or 'SID' must be present in the Exceptions sheet");
            }

            List<ExceptionDetail> resultat = new List<ExceptionDetail>();
            int pos = 1;
            try
            {
                foreach (DataRow row in exceptions.Rows)
                {
                    pos++;
                    ExceptionDetail ed = new ExceptionDetail();
                    resultat.Add(ed);
                    string Domain = null;
                    string SID = null;
                    if (exceptions.Columns.Contains("Domain"))
                    {
                        Domain = GetCell(row, "Domain");
                    }
                    if (exceptions.Columns.Contains("SID"))
                    {
                        SID = GetCell(row, "SID");
                    }
                    ed.Domain = DomainKey.Create(Domain, SID);

                    if (exceptions.Columns.Contains("Rule"))
                    {
                        ed.Rule = GetCell(row, "Rule");
                    }
                    if (exceptions.Columns.Contains("Comment"))
                    {
                        ed.Comment = GetCell(row, "Comment");
                    }
                    ed.StartException = DateTime.MinValue;
                    ed.EndException = DateTime.MaxValue;
                    double oaValue;
                    if (exceptions.Columns.Contains("Start exception")
                        && double.TryParse(GetCell(row, "Start exception"), out oaValue))
                    {
                        ed.StartException = DateTime.FromOADate(oaValue);
                    }
                    if (exceptions.Columns.Contains("End exception")
                        && double.TryParse(GetCell(row, "End exception"), out oaValue))
                    {
                        ed.EndException = DateTime.FromOADate(oaValue);
                    }

                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Happened on row " + pos);
                Console.WriteLine("Happened on row " + pos);
                throw;
            }
            return resultat;
        }

        /// <summary>
        /// Only warns; it never throws or removes entries. For each migration it scans Entities,
        /// comparing DomainKey with ==, until both ends are found. It then flags a window whose
        /// start is not before its end, and such entries stay in the list.
        /// </summary>
        void CheckData()
        {
            foreach (MigrationDetail item in Migrations)
            {
                bool sourceDomainPresent = false;
                bool targetDomainPresent = false;
                foreach (EntityMapDetail entity in Entities)
                {
                    if (!sourceDomainPresent && entity.Domain == item.Source)
                    {
                        sourceDomainPresent = true;
                    }
                    if (!targetDomainPresent && entity.Domain == item.Target)
                    {
                        targetDomainPresent = true;
                    }
                    // Stops scanning once both ends have matched.
                    if (targetDomainPresent && sourceDomainPresent)
                    {
                        break;
                    }
                }
                if (!sourceDomainPresent)
                {
                    WriteWarning("source domain " + item.Source + " not found in Domains sheet");
                }
                if (!targetDomainPresent)
                {
                    WriteWarning("target domain " + item.Target + " not found in Domains sheet");
                }
                if (item.StartMigration >= item.EndMigration)
                {
                    WriteWarning("Migration for " + item.Source + " -> " + item.Target + " will be ignored because the start and end date overlap");
                }
            }
            foreach (ExceptionDetail item in Exceptions)
            {
                if (item.StartException >= item.EndException)
                {
                    WriteWarning("Exception for " + item.Domain + " -> " + item.Rule + " will be ignored because the start and end date overlap");
                }
            }
        }

        /// <summary>
        /// Returns the trimmed text of a string cell and null for any value that is not a string.
        /// Trimming lets a cell like " 2-Text " still parse as a status.
        /// </summary>
        string GetCell(DataRow row, string column)
        {
            object value = row[column];
            if (value.GetType() == typeof(string))
                return ((string)value).Trim();
            return null;
        }

        /// <summary>
        /// Prints in yellow and restores the console colour afterwards; the same text goes to the
        /// trace with a [Warning] prefix.
        /// </summary>
        void WriteWarning(string data)
        {
            System.Console.ForegroundColor = ConsoleColor.Yellow;
            System.Console.WriteLine(data);
            System.Diagnostics.Trace.WriteLine("[Warning]" + data);
            System.Console.ResetColor();
        }
    }

}
