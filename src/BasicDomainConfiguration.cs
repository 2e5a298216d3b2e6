/*
 * Holds a domain configuration's entity, migration and exception lists as plain settable
 * properties, with no loading logic.
 */
using PingCastle.Healthcheck;
using JalleRio.Model;
using System.Collections.Generic;

namespace JalleRio
{
	public class BasicDomainConfiguration : IDomainConfiguration
	{
        public OwnerInformationReferences Entities { get; set; }

        public List<MigrationDetail> Migrations { get; set; }

        public List<ExceptionDetail> Exceptions { get; set; }
    }
}
