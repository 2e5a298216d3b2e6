// Part of the stand-in for the health-check assembly (see stubs/ in the README).
using System;

namespace PingCastle.Data
{
	/// <summary>
	/// Identifies a domain by its DNS name, its SID, or both. Two keys carrying a SID compare by SID;
	/// otherwise they compare by name, ignoring case.
	/// </summary>
	public class DomainKey : IComparable<DomainKey>
	{
		public string DomainName { get; private set; }

		public string DomainSID { get; private set; }

		public string DomainNetBIOS { get; private set; }

		private DomainKey()
		{
		}

		public static DomainKey Create(string dnsName, string sid, string netBios = null)
		{
			return new DomainKey
			{
				DomainName = string.IsNullOrEmpty(dnsName) ? null : dnsName,
				DomainSID = string.IsNullOrEmpty(sid) ? null : sid,
				DomainNetBIOS = string.IsNullOrEmpty(netBios) ? null : netBios,
			};
		}

		public bool Equals(DomainKey other)
		{
			if (ReferenceEquals(other, null))
				return false;
			if (DomainSID != null && other.DomainSID != null)
				return string.Equals(DomainSID, other.DomainSID, StringComparison.OrdinalIgnoreCase);
			return string.Equals(DomainName, other.DomainName, StringComparison.OrdinalIgnoreCase);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as DomainKey);
		}

		public override int GetHashCode()
		{
			// A key with a SID equals keys of other names that share it, and a key without one
			// equals any key of its name: only a constant hash agrees with both.
			return 0;
		}

		public static bool operator ==(DomainKey a, DomainKey b)
		{
			if (ReferenceEquals(a, null))
				return ReferenceEquals(b, null);
			return a.Equals(b);
		}

		public static bool operator !=(DomainKey a, DomainKey b)
		{
			return !(a == b);
		}

		public int CompareTo(DomainKey other)
		{
			if (ReferenceEquals(other, null))
				return 1;
			int result = string.Compare(DomainName, other.DomainName, StringComparison.OrdinalIgnoreCase);
			if (result == 0)
				result = string.Compare(DomainSID, other.DomainSID, StringComparison.OrdinalIgnoreCase);
			return result;
		}

		public override string ToString()
		{
			if (DomainSID == null)
				return DomainName;
			return DomainName + " (" + DomainSID + ")";
		}

		public static bool IsDuplicateNameButNotDuplicateDomain(DomainKey a, DomainKey b)
		{
			return a != null && b != null
				&& string.Equals(a.DomainName, b.DomainName, StringComparison.OrdinalIgnoreCase)
				&& a.DomainSID != null && b.DomainSID != null
				&& !string.Equals(a.DomainSID, b.DomainSID, StringComparison.OrdinalIgnoreCase);
		}
	}
}
