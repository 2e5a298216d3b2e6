/*
 * Holds one exception entry: the domain and rule it covers, the period from StartException to
 * EndException, and a comment.
 */
using System;
using System.Diagnostics;
using PingCastle.Data;

namespace JalleRio.Model
{
	[DebuggerDisplay("{Domain} {Rule} {Comment}")]
	public class ExceptionDetail
	{
		public DomainKey Domain { get; set; }

		public string Rule { get; set; }

		public DateTime StartException { get; set; }

		public DateTime EndException { get; set; }

		public string Comment { get; set; }
	}
}
