// Part of the stand-in for the health-check assembly (see stubs/ in the README).
using System.Collections.Generic;

namespace PingCastle.Healthcheck
{
	/// <summary>
	/// Reads the directory's trust values (trustType, trustDirection, trustAttributes).
	/// </summary>
	public static class TrustAnalyzer
	{
		private static readonly string[] AttributeNames = new string[]
		{
			"Non Transitive", "Uplevel Only", "Quarantined Domain (SID Filtering)", "Forest Trust", "Cross Organization",
			"Within Forest", "Treat As External", "Uses RC4 Encryption", null, "No TGT Delegation", "PIM Trust", "TGT Delegation Enabled",
		};

		public static string GetSIDFiltering(HealthCheckTrustData trust)
		{
			bool outbound = trust.TrustDirection == 2 || trust.TrustDirection == 3;
			if (!outbound || (trust.TrustAttributes & 0x20) != 0)
				return "Not applicable";
			if ((trust.TrustAttributes & 0x8) != 0)
				return (trust.TrustAttributes & 0x40) != 0 ? "No" : "Yes";
			return (trust.TrustAttributes & 0x4) != 0 ? "Yes" : "No";
		}

		public static string GetTrustType(int trustType)
		{
			switch (trustType)
			{
				case 1:
					return "Downlevel (NT domain)";
				case 2:
					return "Uplevel (Active Directory)";
				case 3:
					return "MIT (Kerberos realm)";
				case 4:
					return "DCE";
				default:
					return "Unknown (" + trustType + ")";
			}
		}

		public static string GetTrustDirection(int trustDirection)
		{
			switch (trustDirection)
			{
				case 0:
					return "Disabled";
				case 1:
					return "Inbound";
				case 2:
					return "Outbound";
				case 3:
					return "Bidirectional";
				default:
					return "Unknown (" + trustDirection + ")";
			}
		}

		public static string GetTrustAttribute(int trustAttributes)
		{
			List<string> names = new List<string>();
			uint unknown = 0;
			for (int bit = 0; bit < 32; bit++)
			{
				uint flag = 1u << bit;
				if (((uint)trustAttributes & flag) == 0)
					continue;
				if (bit < AttributeNames.Length && AttributeNames[bit] != null)
					names.Add(AttributeNames[bit]);
				else
					unknown |= flag;
			}
			if (unknown != 0)
				names.Add("Unknown (" + unknown + ")");
			return names.Count == 0 ? "None" : string.Join(", ", names);
		}
	}
}
