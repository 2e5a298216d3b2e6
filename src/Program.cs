/*
 * Console entry point that turns command-line switches, or a menu choice when started without
 * arguments, into a set of flags, then runs the matching report tasks through one shared Tasks
 * object. Main builds a Program and calls Run. When the menu path was used, it waits for a key
 * afterwards so the window stays open. Exceptions caught in Main, and exceptions left unhandled on
 * the application domain, both go to Tasks.DisplayException. Option values such as the XML
 * directory, the date filter and the overview step are written straight onto the Tasks object
 * while parsing, before any task reads them.
 */
using System.Reflection;
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Principal;
using System.Diagnostics;
using System.Xml.Serialization;
using JalleRio;

namespace JalleRio
{
    class Program
    {
        /// <summary>
        /// Each Perform flag starts false, is set only by ParseCommandLine or RunInteractiveMode,
        /// and is read once by Run.
        /// </summary>
        bool PerformGenerateGroupTemplate;
        bool PerformGenerateHistory;
        public bool PerformGenerateRules;
        bool PerformGenerateOverview;
        bool PerformGenerateMatrix;
        bool PerformExportPPTXTemplate;
        bool PerformGroupConsolidation;
        
        /// <summary>
        /// The handler is registered first, so that exceptions no catch block handles, such as ones
        /// on other threads, are still reported. Exceptions thrown during Run on this thread are
        /// caught below.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                Program p = new Program();
                p.Run(args);
                // Only RunInteractiveMode sets InteractiveMode on tasks. The key wait therefore
                // happens on the menu path, whether that path was reached with no arguments or
                // through --interactive.
                if (p.tasks.InteractiveMode)
                {
                    Console.WriteLine("=============================================================================");
                    Console.WriteLine("Program launched in interactive mode - press any key to terminate the program");
                    Console.WriteLine("=============================================================================");
                    Console.ReadKey();
                }
            }
            catch (Exception ex)
            {
                Tasks.DisplayException("main program", ex);
            }
        }

        /// <summary>
        /// If ExceptionObject is not an Exception, the as cast yields null and DisplayException
        /// receives null.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Tasks.DisplayException("application domain", e.ExceptionObject as Exception);
        }
        
        /// <summary>
        /// This single Tasks instance is shared by parsing, which fills in its settings, and by
        /// Run, which calls its task methods. Main also reads its InteractiveMode after Run
        /// returns.
        /// </summary>
        Tasks tasks = new Tasks();
        
        /// <summary>
        /// The banner is printed before parsing, so it appears even when --help or a rejected
        /// argument stops the run.
        /// </summary>
        void Run(string[] args)
        {
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            System.Diagnostics.Trace.WriteLine("JalleRio version " + version.ToString(4));
            Console.WriteLine("  |:.      PingCastle Reporting (Version " + version.ToString(4) + ")");
            Console.WriteLine("  |  #:.   ");
            Console.WriteLine("  # @@  >  ");
            Console.WriteLine("  | @@@:   ");
            Console.WriteLine("  : .#                                 Jane Doe (contact@reporting.example)");
            Console.WriteLine("  .:                                                 https://www.reporting.example");

            // False means help was shown or an argument was rejected, so no task runs.
            if (!ParseCommandLine(args))
            {
                return;
            }

            System.Diagnostics.Trace.WriteLine("[New run]" + DateTime.Now.ToString("u"));
            System.Diagnostics.Trace.WriteLine("PingCastle version " + version.ToString(4));
            System.Diagnostics.Trace.WriteLine("Running on dotnet:" + System.Environment.Version);

            // Tasks run in this fixed order whatever order the switches came in: group template,
            // pptx template export, consolidation, rules, history, overview, matrix. Each of the
            // first six stops the run when its method returns false; for example, a failed
            // consolidation skips rules, history, overview and matrix. The matrix result is not
            // checked.
            if (PerformGenerateGroupTemplate)
            {
                if (!tasks.GroupConsolidationTemplateTask()) return;
            }
            if (PerformExportPPTXTemplate)
            {
                if (!tasks.GroupOverviewTemplateTask()) return;
            }

            if (PerformGroupConsolidation)
            {
                if (!tasks.GroupConsolidationTask()) return;
            }
            if (PerformGenerateRules)
            {
                if (!tasks.RulesReportTask()) return;
            }
            if (PerformGenerateHistory)
            {
                if (!tasks.HistoryConsolidationTask()) return;
            }
            if (PerformGenerateOverview)
            {
                if (!tasks.GroupOverviewTask()) return;
            }
            if (PerformGenerateMatrix)
            {
                tasks.GroupMatrixTask();
            }
        }

        /// <summary>
        /// Returns true when Run should go on. A switch that takes a value consumes the next
        /// argument through ++i, so the loop skips over that value. A missing value, an unparsable
        /// date or step, --help, or an unknown switch returns false at once, and any flags set by
        /// earlier switches are then never used.
        /// </summary>
        bool ParseCommandLine(string[] args)
        {
            bool InteractiveMode = false;
            bool DisplayHelp = false;

            // if no argument are provided, use the interactive mode
            if (args.Length == 0)
            {
                // RunInteractiveMode returns false only when entry 0 is chosen. DisplayHelp then
                // suppresses the "choose at least one" error below, and since no flag is set, true
                // is returned and Run does nothing.
                DisplayHelp = !RunInteractiveMode();
            }
            else
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // A switch statement on strings compares ordinally, so switch names must match
                    // exactly, including case.
                    switch (args[i])
                    {
                        case "--center-on":
                            if (i + 1 >= args.Length)
                            {
                                WriteInRed("argument for --center-on is mandatory");
                                return false;
                            }
                            // For "--center-on X", the value X is stored and i is left on it, so
                            // the next iteration reads the argument after X.
                            tasks.CenterDomainForSimpliedGraph = args[++i];
                            break;
                        case "--export-pptx-template":
                            PerformExportPPTXTemplate = true;
                            break;
                        case "--filter-date":
                            if (i + 1 >= args.Length)
                            {
                                WriteInRed("argument for --filter-date is mandatory");
                                return false;
                            }
                            DateTime filterDate;
                            // DateTime.TryParse uses the current culture, so which date formats
                            // are accepted depends on the machine's settings.
                            if (!DateTime.TryParse(args[++i], out filterDate))
                            {
                                WriteInRed("argument for --filter-date is not a valid value (typically: 2016-07-14 15:00:00)");
                                return false;
                            }

                            tasks.FilterReportDate = filterDate;
                            break;
                        case "--history":
                            PerformGenerateHistory = true;
                            break;
                        case "--gc-conso":
                            PerformGroupConsolidation = true;
                            break;
                        case "--gc-matrix":
                            PerformGenerateMatrix = true;
                            break;
                        case "--gc-overview":
                            PerformGenerateOverview = true;
                            break;
                        case "--gc-template":
                            PerformGenerateGroupTemplate = true;
                            break;
                        case "--help":
                            DisplayAdvancedHelp();
                            return false;
                        case "--interactive":
                            InteractiveMode = true;
                            break;
                        case "--log":
                            EnableLogFile();
                            break;
                        case "--log-console":
                            EnableLogConsole();
                            break;
                        case "--ov-step":
                            if (i + 1 >= args.Length)
                            {
                                WriteInRed("argument for --ov-step is mandatory");
                                return false;
                            }
                            int val;
                            // Any Int32 value passes, including 0 and negatives, and it is stored
                            // as given.
                            if (!int.TryParse(args[++i], out val))
                            {
                                WriteInRed("argument for --ov-step is not a valid value (typically: 7)");
                                return false;
                            }

                            tasks.OverviewStep = val;
                            break;
                        case "--rules":
                            PerformGenerateRules = true;
                            break;
                        case "--use-pptx-template":
                            if (i + 1 >= args.Length)
                            {
                                WriteInRed("argument for --use-pptx-template is mandatory");
                                return false;
                            }
                            tasks.TemplateForOverview = args[++i];
                            break;
                        case "--audit-vs-derog":
                            // This sets a static on BUStatistics, so it applies to every
                            // statistics object for the rest of the process.
                            JalleRio.Model.BUStatistics.IsReportingAvailableMoreImportantThanDerogation = true;
                            break;
                        case "--xmls":
                            if (i + 1 >= args.Length)
                            {
                                WriteInRed("argument for --xmls is mandatory");
                                return false;
                            }
                            tasks.XmlDirectory = args[++i];
                            break;
                        default:
                            WriteInRed("unknow argument: " + args[i]);
                            DisplayAdvancedHelp();
                            return false;
                    }
                }
            }

            // The check runs after all arguments are read, so a command line holding only options
            // such as --xmls or --log is rejected. The --interactive switch, or a no-argument
            // start that ended at entry 0, passes the check.
            if (!InteractiveMode && !DisplayHelp &&
                !PerformGenerateGroupTemplate && !PerformGenerateHistory && !PerformGenerateOverview &&
                !PerformExportPPTXTemplate && !PerformGroupConsolidation && !PerformGenerateRules && !PerformGenerateMatrix)
            {
                WriteInRed("You must choose at least one value among ...");
                DisplayAdvancedHelp();
                return false;
            }

            // With --interactive, the menu runs after the switches, so its choice adds to any
            // flags set on the command line. Its return value is ignored, so leaving the menu
            // still returns true and runs the switches that were given.
            if (InteractiveMode)
            {
                RunInteractiveMode();
            }

            return true;
        }

        /// <summary>
        /// Each call adds another listener. AutoFlush pushes every trace line to trace.log in the
        /// current directory as soon as it is written.
        /// </summary>
        private void EnableLogFile()
        {
            Trace.AutoFlush = true;
            System.Diagnostics.TextWriterTraceListener mylog = new System.Diagnostics.TextWriterTraceListener("trace.log");
            System.Diagnostics.Trace.Listeners.Add(mylog);
        }

        /// <summary>
        /// From here on, trace lines are mixed into the normal console output.
        /// </summary>
        private void EnableLogConsole()
        {
            Trace.AutoFlush = true;
            System.Diagnostics.TextWriterTraceListener mylog = new System.Diagnostics.TextWriterTraceListener(Console.Out);
            System.Diagnostics.Trace.Listeners.Add(mylog);
        }

        /// <summary>
        /// The message also goes to the trace with a [Red] prefix, so it lands in any log enabled
        /// by switches parsed earlier. The color is reset afterwards so later output looks normal.
        /// </summary>
        private void WriteInRed(string data)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(data);
            System.Diagnostics.Trace.WriteLine("[Red]" + data);
            Console.ResetColor();
        }



        /// <summary>
        /// Returns false when entry 0 is chosen; otherwise it maps the chosen item to flags and
        /// returns true. It marks tasks as interactive before showing the menu, so Main waits for a
        /// key even when the user exits.
        /// </summary>
        private bool RunInteractiveMode()
        {
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            PingCastle.ConsoleMenu.Header = "  |:.      PingCastle (Version " + version.ToString(4) + ")\r\n"
              + "  |  #:.   Get Active Directory Security at 80% in 20% of the time\r\n"
              + "  # @@  > \r\n"
              + "  | @@@:   \r\n"
              + "  : .#                                 Jane Doe (contact@reporting.example)\r\n"
              + "  .:       twitter: @reportingtool                   https://www.reporting.example";
            tasks.InteractiveMode = true;
            string option = null;
            List<PingCastle.ConsoleMenuItem> menuItems = new List<PingCastle.ConsoleMenuItem>();
            menuItems.Add(new PingCastle.ConsoleMenuItem("template", "Generate the template that is used in the other operations"));
            menuItems.Add(new PingCastle.ConsoleMenuItem("conso", "Collect all reports and build a today summary"));
            menuItems.Add(new PingCastle.ConsoleMenuItem("history", "Collect all reports and build a history report"));
            menuItems.Add(new PingCastle.ConsoleMenuItem("overview", "Collect all reports and build a .pptx dashboard"));
            menuItems.Add(new PingCastle.ConsoleMenuItem("rules", "Export all rules (list and those which matched) in a .xlsx file"));
            menuItems.Add(new PingCastle.ConsoleMenuItem("matrix", "Export all rules pivoted to their domain in a .xlsx file"));
            menuItems.Add(new PingCastle.ConsoleMenuItem("all", "Execute conso,overview and history"));

            PingCastle.ConsoleMenu.Title = "What do you want to do?";
            PingCastle.ConsoleMenu.Information = "Using interactive mode.\r\nDo not forget that there are other command line switches like --help that you can use";
            Console.ResetColor();
            // Listed items are numbered from 1, hence the index - 1 below; 0 means no item was
            // chosen.
            int index = PingCastle.ConsoleMenu.SelectMenu(menuItems, 2);
            if (index == 0)
            {
                return false;
            }
            option = menuItems[index - 1].Choice;
            switch (option)
            {
                case "history":
                    PerformGenerateHistory = true;
                    break;
                case "conso":
                case "":
                    PerformGroupConsolidation = true;
                    break;
                case "matrix":
                    PerformGenerateMatrix = true;
                    break;
                case "overview":
                    PerformGenerateOverview = true;
                    break;
                case "rules":
                    PerformGenerateRules = true;
                    break;
                case "template":
                    PerformGenerateGroupTemplate = true;
                    break;
                // Sets consolidation, history, overview and matrix; the rules and template flags
                // stay as they were.
                case "all":
                    PerformGroupConsolidation = true;
                    PerformGenerateHistory = true;
                    PerformGenerateOverview = true;
                    PerformGenerateMatrix = true;
                    break;
            }
            return true;
        }

        
        /// <summary>
        /// Only writes to the console; every caller returns false right after it, so no task runs.
        /// </summary>
        static void DisplayAdvancedHelp()
        {
            Console.WriteLine("JalleRio tool");
            Console.WriteLine("switch:");
            Console.WriteLine("  --help              : display this message");
            Console.WriteLine("  --interactive       : force the interactive mode");
            Console.WriteLine("  --log               : generate a log file");
            Console.WriteLine("  --log-console       : add log to the console");
            Console.WriteLine("  --xmls <path>       : specify the path containing xml (default: current directory)");
            Console.WriteLine("");
            Console.WriteLine("  --gc-template       : Generate an empty template for BU <-> domain");
            Console.WriteLine("");
            Console.WriteLine("The following feature loads implicitly the file ad_gc_entitymap.xlsx (see --gc-template to create an empty file)");
            Console.WriteLine("");
            Console.WriteLine("  --gc-conso          : consolidate multiple healthcheck xml reports");
            Console.WriteLine("                        Create ad_gc_summary_group.xlsx");
            Console.WriteLine("    --center-on <domain> : center the simplied graph on this domain");
            Console.WriteLine("                         default is the domain with the most links");
            Console.WriteLine("    --filter-date <date-time>: filter report generated after the date.");
            Console.WriteLine("");
            Console.WriteLine("  --history           : create ad_gc_history.xlsx, an history file based on all reports");
            Console.WriteLine("");
            Console.WriteLine("  --gc-overview       : build the file ad_gc_summary.pptx");
            Console.WriteLine("    --filter-date <date-time>: compute a report in the past");
            Console.WriteLine("    --ov-step <#days> : Change the step used to compute evolution. Default: 7 days");
            Console.WriteLine("    --use-pptx-template <file> : use the template file");
            Console.WriteLine("  --export-pptx-template : export the pptx template used to build the pptx");
            Console.WriteLine("");
            Console.WriteLine("  --rules             : build a report with rules matched and all rules");
            Console.WriteLine("");
            Console.WriteLine("  --audit-vs-derog    : Set that auditing is more important than derogation for kpi computation");

        }
    }
}
