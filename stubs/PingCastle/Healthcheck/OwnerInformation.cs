// Part of the stand-in for the health-check assembly (see stubs/ in the README).
using System;
using System.Collections.Generic;
using PingCastle.Data;

namespace PingCastle.Healthcheck
{
	/// <summary>
	/// Who owns a domain; the node map adds GetJasonOutput to the node of that domain.
	/// </summary>
	public interface OwnerInformation
	{
		DomainKey Domain { get; set; }

		string GetJasonOutput();
	}

	public class OwnerInformationReferences : List<OwnerInformation>
	{
	}

	public interface MigrationChecker
	{
		bool IsMigrationTrust(DateTime evaluationDate, DomainKey source, DomainKey destination);
	}
}
