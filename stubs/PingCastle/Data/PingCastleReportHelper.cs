// Part of the stand-in for the health-check assembly (see stubs/ in the README).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;

namespace PingCastle.Data
{
	public class PingCastleReportHelper<T> where T : IPingCastleReport
	{
		public static PingCastleReportCollection<T> LoadXmls(string directory, DateTime maxDate)
		{
			PingCastleReportCollection<T> result = new PingCastleReportCollection<T>();
			foreach (T report in Load(directory, maxDate))
				result.Add(report);
			return result;
		}

		public static PingCastleReportHistoryCollection<T> LoadHistory(string directory, DateTime maxDate)
		{
			PingCastleReportHistoryCollection<T> result = new PingCastleReportHistoryCollection<T>();
			foreach (T report in Load(directory, maxDate))
				result.Add(report);
			return result;
		}

		/// <summary>
		/// Reads every *.xml file directly in the folder and keeps the reports generated on or before
		/// maxDate.
		/// </summary>
		private static List<T> Load(string directory, DateTime maxDate)
		{
			List<T> result = new List<T>();
			XmlSerializer serializer = new XmlSerializer(typeof(T));
			string[] files = Directory.GetFiles(directory, "*.xml", SearchOption.TopDirectoryOnly);
			Array.Sort(files, StringComparer.Ordinal);
			foreach (string file in files)
			{
				Trace.WriteLine("Loading " + file);
				T report;
				try
				{
					using (FileStream stream = File.OpenRead(file))
					{
						report = (T)serializer.Deserialize(stream);
					}
				}
				catch (Exception ex)
				{
					throw new PingCastleException("Unable to load the file " + file + " (" + (ex.InnerException ?? ex).Message + ")", ex);
				}
				if (report.GenerationDate <= maxDate)
					result.Add(report);
				else
					Trace.WriteLine("Ignoring " + file + ": generated after " + maxDate);
			}
			return result;
		}
	}
}
