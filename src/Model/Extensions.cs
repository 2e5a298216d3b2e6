/*
 * Turns a domain status into its display label: Derogation reads as Exception, OutOfScope as Out
 * Of Scope, and any other value uses its enum name.
 */
using System;
using PingCastle.Healthcheck;

namespace JalleRio.Model
{
	internal static class Extensions
	{
		public static string ToFriendlyName(this DomainStatus status)
		{
			switch (status)
			{
			case DomainStatus.Derogation:
				return "Exception";
			case DomainStatus.OutOfScope:
				return "Out Of Scope";
			default:
				return status.ToString();
			}
		}
	}
}
