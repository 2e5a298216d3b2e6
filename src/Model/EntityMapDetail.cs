/*
 * Ties a domain key to a BU, an Entity, a status, a comment and a contact, extending
 * OwnerInformation so these details can be passed wherever owner data is expected.
 */
using System;
using System.Diagnostics;
using PingCastle.Data;
using PingCastle.Healthcheck;

namespace JalleRio.Model
{
	[DebuggerDisplay("{Domain} {BU}/{Entity}")]
	public class EntityMapDetail : OwnerInformation
	{
		public string BU { get; set; }

		public string Entity { get; set; }

		public DomainKey Domain { get; set; }

		public DomainStatus Status { get; set; }

		public string Comment { get; set; }

		public string Contact { get; set; }

		public bool ShouldDomainBeHidden
		{
			get
			{
				return this.Status == DomainStatus.OutOfScope || this.Status == DomainStatus.Removed;
			}
		}

		/// <summary>
		/// Returns JSON member lines, each starting with a comma so they can follow an existing
		/// member; null comes back when BU and Entity are both empty.
		/// </summary>
		public string GetJasonOutput()
		{
			string text = null;
			if (!string.IsNullOrEmpty(this.BU))
			{
				text = text + "      ,\"BU\": \"" + this.BU + "\"\r\n";
			}
			if (!string.IsNullOrEmpty(this.Entity))
			{
				text = text + "      ,\"entity\": \"" + this.Entity + "\"\r\n";
			}
			return text;
		}

		/// <summary>
		/// Orders by BU, Entity, then Domain, using culture-sensitive, case-sensitive string
		/// comparison; both arguments are expected to be EntityMapDetail instances.
		/// </summary>
		public static int Sort(OwnerInformation a, OwnerInformation b)
		{
			EntityMapDetail detailA = a as EntityMapDetail;
			EntityMapDetail detailB = b as EntityMapDetail;
			int num = detailA.BU.CompareTo(detailB.BU);
			if (num == 0)
			{
				num = detailA.Entity.CompareTo(detailB.Entity);
			}
			if (num == 0)
			{
				num = detailA.Domain.CompareTo(detailB.Domain);
			}
			return num;
		}
	}
}
