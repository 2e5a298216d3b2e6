/*
 * Runs the command-line jobs that consolidate loaded reports into workbooks, a presentation and
 * HTML maps written to the working directory. Each public task wraps its work in StartTask, which
 * times it, prints banners and turns exceptions into console and trace output. The five report
 * tasks first call CheckPingCastle and return false if PingCastle.exe cannot be read. Most of them
 * follow one path: resolve XmlDirectory, load reports filtered by FilterReportDate, stop with a
 * message if none are found, load ad_gc_entitymap.xlsx or derive a configuration from the reports,
 * then hand both to a generator.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using JalleRio.template;
using PingCastle;
using PingCastle.Data;
using PingCastle.Healthcheck;
using PingCastle.Graph.Reporting;

namespace JalleRio
{
	public class Tasks
	{
		public Tasks()
		{
			// Reports are read from the process working directory unless a caller changes this.
			this.XmlDirectory = Directory.GetCurrentDirectory();
		}

		public string XmlDirectory;

		/// <summary>
		/// Handed to the node-map builder, which uses it only for the simple map.
		/// </summary>
		public string CenterDomainForSimpliedGraph;

		/// <summary>
		/// Presentation template used by GroupOverviewTask; when left empty and
		/// ad_gc_overview_template.pptx exists in the working directory, that file is picked.
		/// </summary>
		public string TemplateForOverview;

		public bool InteractiveMode;

		/// <summary>
		/// MaxValue is the default and makes every task use DateTime.Now wherever a report date is
		/// needed.
		/// </summary>
		public DateTime FilterReportDate = DateTime.MaxValue;

		/// <summary>
		/// The setter copies the value into static Step members of five other classes, so it is
		/// process-wide and the last assignment wins. The field initializer bypasses the setter, so
		/// those members only receive a value once this property is assigned.
		/// </summary>
		public int OverviewStep
		{
			get
			{
				return _OverviewStep;
			}
			set
			{
				_OverviewStep = value;
				ChangeAnalyzer.StepDate = value;
				GlobalReportGeneratorChartHelper.Step = value;
				HistoryGenerator.Step = value;
				GlobalReportGenerator.Step = value;
				DomainsInformationAndStatistics.Step = value;
			}
		}

		private int _OverviewStep = 7;

		/// <summary>
		/// Writes the configuration workbook ad_gc_entitymap.xlsx that the report tasks load when
		/// it is present; no PingCastle check is needed.
		/// </summary>
		public bool GroupConsolidationTemplateTask()
		{
			return StartTask("Generate group consolidation template", delegate
			{
				DomainConfigurationTemplateGenerator domainConfigurationTemplateGenerator = new DomainConfigurationTemplateGenerator();
				domainConfigurationTemplateGenerator.GenerateGroupReportTeamplate("ad_gc_entitymap.xlsx");
			});
		}

		/// <summary>
		/// Copies the embedded presentation template to ad_gc_overview_template.pptx, replacing any
		/// existing file because FileMode.Create truncates it; GroupOverviewTask picks this file up
		/// on its own.
		/// </summary>
		public bool GroupOverviewTemplateTask()
		{
			return StartTask("Generate overview template", delegate
			{
				using (FileStream fs = new FileStream("ad_gc_overview_template.pptx", FileMode.Create, FileAccess.ReadWrite))
				{
					using Stream stream = JalleRio.template.TemplateManager.LoadPowerpointTemplate();
					// The buffer is sized from the resource length so the template can be copied
					// in one write.
					byte[] array = new byte[stream.Length];
					stream.Read(array, 0, array.Length);
					fs.Write(array, 0, array.Length);
				}
			});
		}

		/// <summary>
		/// Builds ad_gc_overview.pptx by comparing statistics at the report date with statistics
		/// OverviewStep days earlier.
		/// </summary>
		public bool GroupOverviewTask()
		{
			if (!this.CheckPingCastle())
			{
				return false;
			}
			return StartTask("Group consolidation overview", delegate
			{
				// An empty directory setting falls back to the working directory; the other report
				// tasks repeat this step.
				if (string.IsNullOrEmpty(this.XmlDirectory))
				{
					this.XmlDirectory = Directory.GetCurrentDirectory();
				}
				if (!Directory.Exists(this.XmlDirectory))
				{
					WriteInRed("The directory " + this.XmlDirectory + " doesn't exist");
				}
				else
				{
					if (string.IsNullOrEmpty(this.TemplateForOverview) && File.Exists("ad_gc_overview_template.pptx"))
					{
						this.DisplayAdvancement("The program detected a template");
						this.DisplayAdvancement("Using the template ad_gc_overview_template.pptx");
						this.TemplateForOverview = "ad_gc_overview_template.pptx";
					}
					// With no filter the overview is dated now; otherwise it is dated at the
					// filter date.
					DateTime reportDate = (this.FilterReportDate == DateTime.MaxValue) ? DateTime.Now : this.FilterReportDate;
					// Moves to the last millisecond of the report day, then back OverviewStep
					// days: a report dated at day D 14:00 with a step of 7 gives day D-7 at
					// 23:59:59.999.
					DateTime referenceDate = reportDate.Date.AddDays(1.0).AddMilliseconds(-1.0).AddDays(-this.OverviewStep);
					this.DisplayAdvancement("Loading current reports");
					PingCastleReportHistoryCollection<HealthcheckData> pingCastleReportHistoryCollection = PingCastleReportHelper<HealthcheckData>.LoadHistory(this.XmlDirectory, this.FilterReportDate);
					if (pingCastleReportHistoryCollection.Count == 0)
					{
						WriteInRed("No report has been found. Please generate one with PingCastle and the Healtch Check mode. The program will stop.");
					}
					else
					{
						this.DisplayAdvancement("Loading configuration");
						IDomainConfiguration domainConfiguration = null;
						// The configuration file sits in the working directory, not in
						// XmlDirectory.
						if (System.IO.File.Exists("ad_gc_entitymap.xlsx"))
						{
							this.DisplayAdvancement("Loading ad_gc_entitymap.xlsx");
							domainConfiguration = DomainConfiguration.Load("ad_gc_entitymap.xlsx");
						}
						else
						{
							Console.ForegroundColor = ConsoleColor.Red;
							Console.WriteLine("File ad_gc_entitymap.xlsx couldn't be found");
							Console.WriteLine("You can generate one by running the program with --gc-template");
							Console.WriteLine("Bypassing the configuration file ...");
							Console.ResetColor();
							// Without the workbook the configuration is derived from the latest
							// loaded reports, after a red warning.
							domainConfiguration = DomainConfiguration.LoadWithoutConfigurationFile(pingCastleReportHistoryCollection.ToLatestReportCollection());
						}
						this.DisplayAdvancement("Computing statistics");
						// Both statistics objects share one configuration; one holds the reports
						// current at the filter date, the other those current at the reference
						// date, and the generator compares the two.
						DomainsInformationAndStatistics domainsInformationAndStatistics = new DomainsInformationAndStatistics(domainConfiguration);
						DomainsInformationAndStatistics referenceStatistics = new DomainsInformationAndStatistics(domainConfiguration);
						domainsInformationAndStatistics.LoadReports(pingCastleReportHistoryCollection.GetDataReportAtDate(this.FilterReportDate), (this.FilterReportDate == DateTime.MaxValue) ? DateTime.Now : this.FilterReportDate);
						referenceStatistics.LoadReports(pingCastleReportHistoryCollection.GetDataReportAtDate(referenceDate), referenceDate);
						this.DisplayAdvancement("Generating file");
						new GlobalReportGenerator(reportDate, referenceDate, domainsInformationAndStatistics, referenceStatistics).GeneratePresentation("ad_gc_overview.pptx", this.TemplateForOverview);
						this.DisplayAdvancement("Done");
					}
				}
			});
		}
		/// <summary>
		/// Exports the rule matrix ad_gc_matrix.xlsx. Only when ad_gc_entitymap.xlsx exists are
		/// scores recomputed with its exceptions and migrations; otherwise the reports go to the
		/// export unchanged and no configuration is built.
		/// </summary>
		public bool GroupMatrixTask()
		{
			if (!this.CheckPingCastle())
			{
				return false;
			}
			return StartTask("Group consolidation", delegate
			{
				if (string.IsNullOrEmpty(this.XmlDirectory))
				{
					this.XmlDirectory = Directory.GetCurrentDirectory();
				}
				if (!Directory.Exists(this.XmlDirectory))
				{
					WriteInRed("The directory " + this.XmlDirectory + " doesn't exist");
				}
				else
				{
					PingCastleReportCollection<HealthcheckData> reports = PingCastleReportHelper<HealthcheckData>.LoadXmls(this.XmlDirectory, this.FilterReportDate);
					if (reports.Count == 0)
					{
						WriteInRed("No report has been found. Please generate one with PingCastle and the Healtch Check mode. The program will stop.");
					}
					else
					{
						IDomainConfiguration domainConfiguration = null;
						if (System.IO.File.Exists("ad_gc_entitymap.xlsx"))
						{
							this.DisplayAdvancement("Loading ad_gc_entitymap.xlsx");
							domainConfiguration = DomainConfiguration.Load("ad_gc_entitymap.xlsx");
							// Recomputation runs before ExportRulesAnalysisData is built from the
							// same report objects, and reports without RiskRules are skipped.
							ReportScoreAndTrustRecomputer reportScoreAndTrustRecomputer = new ReportScoreAndTrustRecomputer(domainConfiguration.Exceptions, domainConfiguration.Migrations);
							foreach (HealthcheckData healthcheckData in reports)
							{
								if (healthcheckData.RiskRules != null)
								{
									reportScoreAndTrustRecomputer.RecomputeScore(healthcheckData);
								}
							}
						}
						ExportRulesAnalysisData data = new ExportRulesAnalysisData(reports);
						using (FileStream outputStream = new FileStream("ad_gc_matrix.xlsx", FileMode.Create, FileAccess.ReadWrite))
						{
							ExportRulesAnalysis exportRulesAnalysis = new ExportRulesAnalysis();
							exportRulesAnalysis.GenerateReport(outputStream, data);
						}
						this.DisplayAdvancement("Done");
					}
				}
			});
		}
		/// <summary>
		/// Produces three files from one load: the group summary workbook, the full node map and
		/// the simple node map.
		/// </summary>
		public bool GroupConsolidationTask()
		{
			if (!this.CheckPingCastle())
			{
				return false;
			}
			return StartTask("Group consolidation", delegate
			{
				if (string.IsNullOrEmpty(this.XmlDirectory))
				{
					this.XmlDirectory = Directory.GetCurrentDirectory();
				}
				if (!Directory.Exists(this.XmlDirectory))
				{
					WriteInRed("The directory " + this.XmlDirectory + " doesn't exist");
				}
				else
				{
					PingCastleReportCollection<HealthcheckData> reports = PingCastleReportHelper<HealthcheckData>.LoadXmls(this.XmlDirectory, this.FilterReportDate);
					if (reports.Count == 0)
					{
						WriteInRed("No report has been found. Please generate one with PingCastle and the Healtch Check mode. The program will stop.");
					}
					else
					{
						this.DisplayAdvancement("Loading configuration");
						IDomainConfiguration domainConfiguration = null;
						if (System.IO.File.Exists("ad_gc_entitymap.xlsx"))
						{
							this.DisplayAdvancement("Loading ad_gc_entitymap.xlsx");
							domainConfiguration = DomainConfiguration.Load("ad_gc_entitymap.xlsx");
						}
						else
						{
							Console.ForegroundColor = ConsoleColor.Red;
							Console.WriteLine("File ad_gc_entitymap.xlsx couldn't be found");
							Console.WriteLine("You can generate one by running the program with --gc-template");
							Console.WriteLine("Bypassing the configuration file ...");
							Console.ResetColor();
							domainConfiguration = DomainConfiguration.LoadWithoutConfigurationFile(reports);
						}
						DomainsInformationAndStatistics domainsInformationAndStatistics = new DomainsInformationAndStatistics(domainConfiguration);
						domainsInformationAndStatistics.LoadReports(reports, (this.FilterReportDate == DateTime.MaxValue) ? DateTime.Now : this.FilterReportDate);
						DomainReportGenerator domainReportGenerator = new DomainReportGenerator(domainsInformationAndStatistics, reports);
						this.DisplayAdvancement("Generating ad_gc_summary_group.xlsx");
						domainReportGenerator.GenerateGroupReport("ad_gc_summary_group.xlsx");
						// One builder serves both maps: it starts in full-map mode, and
						// FullNodeMap and the center domain are changed only after the first file
						// is written, so that file is the full map.
						ReportHealthCheckMapBuilder reportHealthCheckMapBuilder = new ReportHealthCheckMapBuilder(reports, domainConfiguration.Entities);
						reportHealthCheckMapBuilder.Log = delegate (string txt)
						{
							Console.WriteLine(txt);
						};
						this.DisplayAdvancement("Generating ad_gc_summary_full_node_map.html");
						// The statistics object is also handed to the builder as its migration
						// checker.
						reportHealthCheckMapBuilder.migrationChecker = domainsInformationAndStatistics;
						reportHealthCheckMapBuilder.GenerateReportFile("ad_gc_summary_full_node_map.html");
						this.DisplayAdvancement("Generating ad_gc_summary_simple_node_map.html");
						reportHealthCheckMapBuilder.FullNodeMap = false;
						reportHealthCheckMapBuilder.CenterDomainForSimpliedGraph = this.CenterDomainForSimpliedGraph;
						reportHealthCheckMapBuilder.GenerateReportFile("ad_gc_summary_simple_node_map.html");
						this.DisplayAdvancement("Done");
					}
				}
			});
		}

		/// <summary>
		/// Writes ad_gc_history.xlsx from the report history. Without the workbook it derives the
		/// configuration from the reports current at the filter date, with no console warning.
		/// </summary>
		public bool HistoryConsolidationTask()
		{
			if (!this.CheckPingCastle())
			{
				return false;
			}
			return StartTask("History consolidation", delegate
			{
				if (string.IsNullOrEmpty(this.XmlDirectory))
				{
					this.XmlDirectory = Directory.GetCurrentDirectory();
				}
				if (!Directory.Exists(this.XmlDirectory))
				{
					WriteInRed("The directory " + this.XmlDirectory + " doesn't exist");
				}
				else
				{
					PingCastleReportHistoryCollection<HealthcheckData> reportCollection = PingCastleReportHelper<HealthcheckData>.LoadHistory(this.XmlDirectory, this.FilterReportDate);
					if (reportCollection.Count == 0)
					{
						WriteInRed("No report has been found. Please generate one with PingCastle and the Healtch Check mode. The program will stop.");
					}
					else
					{
						IDomainConfiguration domainConfiguration = null;
						if (System.IO.File.Exists("ad_gc_entitymap.xlsx"))
						{
							this.DisplayAdvancement("Loading ad_gc_entitymap.xlsx");
							domainConfiguration = DomainConfiguration.Load("ad_gc_entitymap.xlsx");
						}
						else
						{
							domainConfiguration = DomainConfiguration.LoadWithoutConfigurationFile(reportCollection.GetDataReportAtDate(this.FilterReportDate));
						}
						HistoryGenerator historyGenerator = new HistoryGenerator(reportCollection, domainConfiguration);
						historyGenerator.GenerateHistory("ad_gc_history.xlsx");
					}
				}
			});
		}
		/// <summary>
		/// Writes ad_gc_rules.xlsx. Unlike GroupMatrixTask, scores are always recomputed here,
		/// using either the loaded or the derived configuration.
		/// </summary>
		public bool RulesReportTask()
		{
			if (!this.CheckPingCastle())
			{
				return false;
			}
			return StartTask("Rules list & rules matched report", delegate
			{
				if (string.IsNullOrEmpty(this.XmlDirectory))
				{
					this.XmlDirectory = Directory.GetCurrentDirectory();
				}
				if (!Directory.Exists(this.XmlDirectory))
				{
					WriteInRed("The directory " + this.XmlDirectory + " doesn't exist");
				}
				else
				{
					PingCastleReportCollection<HealthcheckData> pingCastleReportCollection = PingCastleReportHelper<HealthcheckData>.LoadXmls(this.XmlDirectory, this.FilterReportDate);
					if (pingCastleReportCollection.Count == 0)
					{
						WriteInRed("No report has been found. Please generate one with PingCastle and the Healtch Check mode. The program will stop.");
					}
					else
					{
						IDomainConfiguration domainConfiguration = null;
						if (System.IO.File.Exists("ad_gc_entitymap.xlsx"))
						{
							this.DisplayAdvancement("Loading ad_gc_entitymap.xlsx");
							domainConfiguration = DomainConfiguration.Load("ad_gc_entitymap.xlsx");
						}
						else
						{
							domainConfiguration = DomainConfiguration.LoadWithoutConfigurationFile(pingCastleReportCollection);
						}
						ReportScoreAndTrustRecomputer reportScoreAndTrustRecomputer = new ReportScoreAndTrustRecomputer(domainConfiguration.Exceptions, domainConfiguration.Migrations);
						foreach (HealthcheckData healthcheckData in pingCastleReportCollection)
						{
							if (healthcheckData.RiskRules != null)
							{
								reportScoreAndTrustRecomputer.RecomputeScore(healthcheckData);
							}
						}
						RulesReportGenerator<HealthcheckData> rulesReportGenerator = new RulesReportGenerator<HealthcheckData>(domainConfiguration, pingCastleReportCollection);
						rulesReportGenerator.GenerateRulesReport("ad_gc_rules.xlsx");
					}
				}
			});
		}
		/// <summary>
		/// Reads the assembly metadata of PingCastle.exe from the working directory without loading
		/// it; any failure, such as a missing file or a file that is not an assembly, prints the
		/// reason, writes details to trace and returns false.
		/// </summary>
		private bool CheckPingCastle()
		{
			try
			{
				Version version = AssemblyName.GetAssemblyName("PingCastle.exe").Version;
				Trace.WriteLine("Using PingCastle version " + version.ToString(4));
			}
			catch (Exception ex)
			{
				WriteInRed("Unable to find PingCastle.exe. Stopping the execution of the program");
				WriteInRed("Detailled error: " + ex.Message);
				Trace.WriteLine("Type:" + ex.GetType().ToString());
				Trace.WriteLine(ex.Message);
				Trace.WriteLine(ex.StackTrace);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Prints yellow start and end banners and traces the elapsed time. A PingCastleException
		/// is reported, but the task still ends as completed and returns true. Any other exception
		/// goes to DisplayException and returns false before the timing lines.
		/// </summary>
		private bool StartTask(string taskname, TaskDelegate taskdelegate)
		{
			Console.ForegroundColor = ConsoleColor.Yellow;
			Console.WriteLine("Starting the task: " + taskname);
			Console.ResetColor();
			Trace.WriteLine("Starting " + taskname + " at:" + DateTime.Now);
			Stopwatch stopwatch = new Stopwatch();
			stopwatch.Start();
			try
			{
				taskdelegate();
			}
			catch (PingCastleException ex)
			{
				WriteInRed("[" + DateTime.Now.ToLongTimeString() + "] An exception occured when doing the task: " + taskname);
				WriteInRed(ex.Message);
				if (ex.InnerException != null)
				{
					Trace.WriteLine(ex.InnerException.Message);
				}
			}
			catch (Exception ex2)
			{
				Tasks.DisplayException(taskname, ex2);
				return false;
			}
			stopwatch.Stop();
			Trace.WriteLine("Stoping " + taskname + " at: " + DateTime.Now);
			Trace.WriteLine("The task " + taskname + " took " + stopwatch.Elapsed);
			Console.ForegroundColor = ConsoleColor.Yellow;
			Console.WriteLine("Task " + taskname + " completed");
			Console.ResetColor();
			return true;
		}

		/// <summary>
		/// Recurses through inner exceptions; the recursive calls pass a null task name, so the
		/// task header prints only once, while each level prints its message and stack trace.
		/// </summary>
		public static void DisplayException(string taskname, Exception ex)
		{
			if (!string.IsNullOrEmpty(taskname))
			{
				Tasks.WriteInRed("[" + DateTime.Now.ToLongTimeString() + "] An exception occured when doing the task: " + taskname);
				Tasks.WriteInRed("Note: you can run the program with the switch --log to get more detail");
				Trace.WriteLine("An exception occured when doing the task: " + taskname);
			}
			Tasks.WriteInRed("Exception: " + ex.Message);
			Trace.WriteLine("Type:" + ex.GetType().ToString());
			Tasks.WriteInRed(ex.StackTrace);
			Trace.WriteLine(ex.Message);
			Trace.WriteLine(ex.StackTrace);
			if (ex.InnerException != null)
			{
				Trace.WriteLine("innerexception: ");
				Tasks.DisplayException(null, ex.InnerException);
			}
		}

		/// <summary>
		/// The color is reset afterwards so later console output uses the default color, and the
		/// trace copy is tagged [Red].
		/// </summary>
		private static void WriteInRed(string data)
		{
			Console.ForegroundColor = ConsoleColor.Red;
			Console.WriteLine(data);
			Trace.WriteLine("[Red]" + data);
			Console.ResetColor();
		}

		/// <summary>
		/// Prefixes the message with the current time in the culture's long time format.
		/// </summary>
		private void DisplayAdvancement(string data)
		{
			string text = "[" + DateTime.Now.ToLongTimeString() + "] " + data;
			Console.WriteLine(text);
			Trace.WriteLine(text);
		}

		private delegate void TaskDelegate();
	}
}
