using System;
using System.Diagnostics;
using PingCastle.Data;

namespace JalleRio.Model
{
	/// <summary>
	/// One planned migration from a source domain to a target domain, valid between the start and
	/// end dates. Two migrations are equal when they link the same source and target.
	/// </summary>
	[DebuggerDisplay("{Source} -> {Target}")]
	public class MigrationDetail
	{
		public DomainKey Source { get; set; }

		public DomainKey Target { get; set; }

		public DateTime StartMigration { get; set; }

		public DateTime EndMigration { get; set; }

		public string Comment { get; set; }

		public override bool Equals(object obj)
		{
			MigrationDetail other = obj as MigrationDetail;
			return other != null && this.Source == other.Source && this.Target == other.Target;
		}

		public override int GetHashCode()
		{
			// DomainKey equality mixes names and SIDs, so the keys give no finer hash.
			return 0;
		}
	}
}
