/*
 * Helpers for the tests. WorkFolder creates a unique temporary folder holding a copy of
 * PingCastle.exe and makes it the current directory until Dispose, which restores the old
 * directory and deletes the folder; it can also run the built program there as a child process.
 * Xlsx writes small workbooks and reads a sheet back as a map from reference to text through
 * ExcelFileReader. Reports builds minimal report, trust and rule objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using JalleRio.OfficeUtil;
using PingCastle.Healthcheck;
using PingCastle.Rules;
using Xunit;

// The tasks write into the working folder, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalleRio.Tests
{
	/// <summary>
	/// A temporary working folder holding a copy of PingCastle.exe, as the program expects.
	/// </summary>
	public sealed class WorkFolder : IDisposable
	{
		/// <summary>
		/// A field initializer, so it captures the directory before the constructor changes it,
		/// letting Dispose restore it.
		/// </summary>
		private readonly string previous = Directory.GetCurrentDirectory();

		public string Path { get; private set; }

		/// <summary>
		/// An absolute path under the test output, so it stays valid after the current directory
		/// changes.
		/// </summary>
		public static string Reports
		{
			get { return System.IO.Path.Combine(AppContext.BaseDirectory, "reports"); }
		}

		public WorkFolder()
		{
			// A GUID in "N" format gives each instance its own folder name.
			Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jallerio-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path);
			File.Copy(System.IO.Path.Combine(AppContext.BaseDirectory, "PingCastle.exe"), System.IO.Path.Combine(Path, "PingCastle.exe"));
			// Tests and tasks that use relative paths now read and write inside this folder.
			Directory.SetCurrentDirectory(Path);
		}

		/// <summary>
		/// Runs the built program in this folder and returns what it printed.
		/// </summary>
		public string Run(params string[] args)
		{
			return RunWithInput("", args);
		}

		public string RunWithInput(string input, params string[] args)
		{
			ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = Path, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
			// ArgumentList passes each argument as its own item, so paths containing spaces need
			// no quoting.
			start.ArgumentList.Add(System.IO.Path.Combine(AppContext.BaseDirectory, "JalleRio.dll"));
			foreach (string arg in args)
				start.ArgumentList.Add(arg);
			using (Process process = Process.Start(start))
			{
				process.StandardInput.Write(input);
				// Closing standard input marks the end of input for a program that reads it.
				process.StandardInput.Close();
				// The result is all of standard output followed by all of standard error, not
				// interleaved.
				string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		public void Dispose()
		{
			// The old directory is restored first so the folder is no longer current when it is
			// deleted.
			Directory.SetCurrentDirectory(previous);
			Directory.Delete(Path, true);
		}
	}

	public static class Xlsx
	{
		public static List<string> SheetNames(string file)
		{
			using (SpreadsheetDocument document = SpreadsheetDocument.Open(file, false))
			{
				return document.WorkbookPart.Workbook.Descendants<Sheet>().Select(s => (string)s.Name).ToList();
			}
		}

		/// <summary>
		/// The cells of a sheet by reference (A1, B2, ...), as ExcelFileReader reads them.
		/// </summary>
		public static Dictionary<string, string> Cells(string file, string sheetName)
		{
			using (SpreadsheetDocument document = SpreadsheetDocument.Open(file, false))
			{
				// First throws if no sheet has that name.
				Sheet sheet = document.WorkbookPart.Workbook.Descendants<Sheet>().First(s => s.Name == sheetName);
				WorksheetPart part = (WorksheetPart)document.WorkbookPart.GetPartById(sheet.Id);
				Dictionary<string, string> cells = new Dictionary<string, string>();
				// Every cell gets a key, even one whose value comes back null.
				foreach (Cell cell in part.Worksheet.Descendants<Cell>())
					cells[cell.CellReference] = ExcelFileReader.GetCellValue(document, cell);
				return cells;
			}
		}

		/// <summary>
		/// Writes a workbook of sheets whose rows hold strings (inline) and numbers.
		/// </summary>
		public static void Write(string file, params (string Name, object[][] Rows)[] sheets)
		{
			using (SpreadsheetDocument document = SpreadsheetDocument.Create(file, SpreadsheetDocumentType.Workbook))
			{
				WorkbookPart workbookPart = document.AddWorkbookPart();
				workbookPart.Workbook = new Workbook(new Sheets());
				// SheetId starts at 1 and increases by one for each sheet, in argument order.
				uint id = 1;
				foreach (var sheet in sheets)
				{
					WorksheetPart part = workbookPart.AddNewPart<WorksheetPart>();
					SheetData data = new SheetData();
					for (int r = 0; r < sheet.Rows.Length; r++)
					{
						Row row = new Row();
						for (int c = 0; c < sheet.Rows[r].Length; c++)
						{
							object value = sheet.Rows[r][c];
							// Column letters come from 'A' + c, so a row is expected to hold at
							// most 26 values.
							string reference = (char)('A' + c) + (r + 1).ToString();
							// Strings are written inline, without a shared string table. Other
							// non-null values are converted to double and written in invariant
							// culture. A null value writes no cell, leaving a gap in the row.
							if (value is string)
								row.Append(new Cell { CellReference = reference, DataType = CellValues.InlineString, InlineString = new InlineString(new Text((string)value)) });
							else if (value != null)
								row.Append(new Cell { CellReference = reference, CellValue = new CellValue(Convert.ToDouble(value).ToString(System.Globalization.CultureInfo.InvariantCulture)) });
						}
						data.Append(row);
					}
					part.Worksheet = new Worksheet(data);
					// Id ties the sheet entry to its worksheet part.
					workbookPart.Workbook.Sheets.Append(new Sheet { Name = sheet.Name, SheetId = id++, Id = workbookPart.GetIdOfPart(part) });
				}
			}
		}
	}

	public static class Reports
	{
		public static HealthcheckData Report(string fqdn, string sid, DateTime date, int score = 0)
		{
			// The score defaults to 0 and EngineVersion is fixed.
			return new HealthcheckData { DomainFQDN = fqdn, DomainSid = sid, GenerationDate = date, GlobalScore = score, EngineVersion = "1.0" };
		}

		public static HealthCheckTrustData Trust(string partner, string sid, int direction, int attributes)
		{
			return new HealthCheckTrustData { TrustPartner = partner, SID = sid, TrustDirection = direction, TrustAttributes = attributes, TrustType = 2 };
		}

		public static HealthcheckRiskRule Rule(string riskId, int points, RiskRuleCategory category)
		{
			// Every rule starts with the same rationale, so a rewritten rationale after recompute
			// can be told apart.
			return new HealthcheckRiskRule { RiskId = riskId, Points = points, Category = category, Rationale = "from the report" };
		}
	}
}
