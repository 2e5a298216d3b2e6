/*
 * Drives the program end to end through its command line and its menu, each test inside a
 * disposable WorkFolder, and checks the console text and the files left behind. Rejected arguments
 * must print an error or the usage list and write no workbook. Menu input either picks a job or
 * leaves. The template task writes an entity map that DomainConfiguration.Load reads back, and it
 * refuses to overwrite a map that already exists.
 */
using System;
using System.IO;
using JalleRio.Model;
using Xunit;

namespace JalleRio.Tests
{
	public class CommandLineTests
	{
		[Fact]
		public void RejectedCommandLinesRunNothing()
		{
			using (WorkFolder folder = new WorkFolder())
			{
				// An unknown argument prints both the error and the usage list, so the second
				// assertion checks that the help text is shown as well.
				string unknown = folder.Run("--gc-template", "--bogus");
				Assert.Contains("unknow argument: --bogus", unknown);
				Assert.Contains("--gc-template       : Generate an empty template", unknown);

				// An input folder alone names no job, and the program refuses to run rather than
				// picking one.
				string noJob = folder.Run("--xmls", WorkFolder.Reports);
				Assert.Contains("You must choose at least one value", noJob);

				Assert.Contains("argument for --ov-step is not a valid value", folder.Run("--ov-step", "x", "--history"));
				Assert.Contains("argument for --filter-date is not a valid value", folder.Run("--filter-date", "not a date", "--gc-conso"));
				Assert.Contains("argument for --xmls is mandatory", folder.Run("--gc-conso", "--xmls"));
				Assert.Contains("--audit-vs-derog    : Set that auditing", folder.Run("--help"));

				// None of the rejected command lines above may have produced a workbook in the
				// folder.
				Assert.Empty(Directory.GetFiles(folder.Path, "*.xlsx"));
			}
		}

		[Fact]
		public void MenuRunsTheChosenJobOrLeaves()
		{
			using (WorkFolder folder = new WorkFolder())
			{
				// Each line of the input string is one menu answer. Answering 0 prints the menu
				// and leaves without starting any task.
				string left = folder.RunWithInput("0\n");
				Assert.Contains("7-all", left);
				Assert.Contains("0 - Exit", left);
				Assert.DoesNotContain("Starting the task", left);

				// The invalid choice is reported and no task starts, and the following 0 then ends
				// the run.
				string invalid = folder.RunWithInput("9\n0\n");
				Assert.Contains("Invalid choice: 9", invalid);
				Assert.DoesNotContain("Starting the task", invalid);

				folder.RunWithInput("1\n");
				// Choice 1 runs the template job. The relative path only resolves if the current
				// directory is the work folder.
				Assert.True(File.Exists("ad_gc_entitymap.xlsx"));
			}
		}

		[Fact]
		public void LogWritesTheTraceInTheWorkingFolder()
		{
			using (WorkFolder folder = new WorkFolder())
			{
				// With --log-console the trace goes to the output as well as to trace.log.
				string output = folder.Run("--log", "--log-console", "--gc-template");
				Assert.Contains("Starting Generate group consolidation template", output);
				Assert.Contains("Starting Generate group consolidation template", File.ReadAllText("trace.log"));
			}
		}
	}

	public class TemplateTests
	{
		[Fact]
		public void TemplateJobWritesAMapThatReadsBack()
		{
			using (WorkFolder folder = new WorkFolder())
			{
				Tasks tasks = new Tasks();
				// The first run creates the file and returns true. The example rows are dated
				// relative to today, so they are compared by day: the migration ends 30 days ahead
				// and the exception starts 30 days back.
				Assert.True(tasks.GroupConsolidationTemplateTask());
				Assert.Equal(new[] { "Domains", "Migrations", "Exceptions" }, Xlsx.SheetNames("ad_gc_entitymap.xlsx"));

				IDomainConfiguration configuration = DomainConfiguration.Load("ad_gc_entitymap.xlsx");
				EntityMapDetail entity = Assert.IsType<EntityMapDetail>(Assert.Single(configuration.Entities));
				Assert.Equal("Example BU", entity.BU);
				Assert.Equal("Domain.example.com", entity.Domain.DomainName);
				Assert.Equal(DomainStatus.Active, entity.Status);
				MigrationDetail migration = Assert.Single(configuration.Migrations);
				Assert.Equal("targetdomain.com", migration.Target.DomainName);
				Assert.Equal(DateTime.Now.AddDays(30).Date, migration.EndMigration);
				ExceptionDetail exception = Assert.Single(configuration.Exceptions);
				Assert.Equal("T-SIDFiltering", exception.Rule);
				Assert.Equal(DateTime.Now.AddDays(-30).Date, exception.StartException);

				// A second run keeps the file the user may have filled in.
				File.WriteAllText("ad_gc_entitymap.xlsx", "kept");
				// When the file already exists the task returns false.
				Assert.False(tasks.GroupConsolidationTemplateTask());
				Assert.Equal("kept", File.ReadAllText("ad_gc_entitymap.xlsx"));
			}
		}
	}
}
