/*
 * Records one domain change found between two snapshots: the domain, whether it appeared or
 * vanished, the date and its owner.
 */
using System;
using PingCastle.Healthcheck;
using PingCastle.Data;

namespace JalleRio
{
    [System.Diagnostics.DebuggerDisplay("{Domain} {Status} {Date}")]
	public class ChangeAnalyzed
	{
        public DomainKey Domain;
        public ChangeStatus Status;
        public DateTime Date;
        public OwnerInformation Entity { get; set; }
	}
}
