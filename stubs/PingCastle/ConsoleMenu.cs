// Part of the stand-in for the health-check assembly (see stubs/ in the README).
using System;
using System.Collections.Generic;

namespace PingCastle
{
	public class ConsoleMenuItem
	{
		public ConsoleMenuItem(string choice, string shortDescription)
		{
			Choice = choice;
			ShortDescription = shortDescription;
		}

		public string Choice { get; private set; }

		public string ShortDescription { get; private set; }
	}

	public static class ConsoleMenu
	{
		public static string Header { get; set; }

		public static string Title { get; set; }

		public static string Information { get; set; }

		/// <summary>
		/// Returns the 1-based number of the chosen item, or 0 to leave. An empty line takes
		/// defaultIndex; the end of input leaves.
		/// </summary>
		public static int SelectMenu(List<ConsoleMenuItem> items, int defaultIndex)
		{
			while (true)
			{
				if (!string.IsNullOrEmpty(Header))
					Console.WriteLine(Header);
				if (!string.IsNullOrEmpty(Title))
					Console.WriteLine(Title);
				if (!string.IsNullOrEmpty(Information))
					Console.WriteLine(Information);
				for (int i = 0; i < items.Count; i++)
				{
					Console.WriteLine("  " + (i + 1) + "-" + items[i].Choice + " - " + items[i].ShortDescription);
				}
				Console.WriteLine("  0 - Exit");
				Console.WriteLine("Choice (default " + defaultIndex + "): ");
				string line = Console.ReadLine();
				if (line == null)
					return 0;
				line = line.Trim();
				if (line.Length == 0)
					return defaultIndex;
				int choice;
				if (int.TryParse(line, out choice) && choice >= 0 && choice <= items.Count)
					return choice;
				Console.ForegroundColor = ConsoleColor.Red;
				Console.WriteLine("Invalid choice: " + line);
				Console.ResetColor();
			}
		}
	}
}
