/*
 * Domain configuration contract: owner references plus migration and exception lists, each
 * settable and replaceable whole.
 */
using PingCastle.Healthcheck;
using JalleRio.Model;
using System.Collections.Generic;

namespace JalleRio
{
    public interface IDomainConfiguration
    {
        PingCastle.Healthcheck.OwnerInformationReferences Entities { get; set; }

        List<MigrationDetail> Migrations { get; set; }

        List<ExceptionDetail> Exceptions { get; set; }
    }
}
