// Part of the stand-in for the health-check assembly (see stubs/ in the README).
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using PingCastle.Data;
using PingCastle.Rules;

namespace PingCastle.Healthcheck
{
	/// <summary>
	/// One health-check report of a domain, read from XML (element names are the member names).
	/// </summary>
	[XmlRoot("HealthcheckData")]
	public class HealthcheckData : IPingCastleReport, IRiskEvaluation
	{
		public string EngineVersion { get; set; }

		public DateTime GenerationDate { get; set; }

		public string DomainFQDN { get; set; }

		public string DomainSid { get; set; }

		public string NetBIOSName { get; set; }

		public int GlobalScore { get; set; }

		public int StaleObjectsScore { get; set; }

		public int PrivilegiedGroupScore { get; set; }

		public int TrustScore { get; set; }

		public int AnomalyScore { get; set; }

		public List<HealthcheckRiskRule> RiskRules { get; set; } = new List<HealthcheckRiskRule>();

		public List<HealthCheckTrustData> Trusts { get; set; } = new List<HealthCheckTrustData>();

		public HealthcheckAccountData UserAccountData { get; set; }

		[XmlIgnore]
		public DomainKey Domain
		{
			get { return DomainKey.Create(DomainFQDN, DomainSid, NetBIOSName); }
		}

		[XmlIgnore]
		public IList<IRuleScore> AllRiskRules
		{
			get { return RiskRules.ConvertAll<IRuleScore>(r => r); }
		}
	}

	public class HealthcheckRiskRule : IRuleScore
	{
		public int Points { get; set; }

		public RiskRuleCategory Category { get; set; }

		public RiskModelCategory Model { get; set; }

		public string RiskId { get; set; }

		public string Rationale { get; set; }
	}

	public class HealthcheckAccountData
	{
		public List<HealthcheckSIDHistoryData> ListDomainSidHistory { get; set; } = new List<HealthcheckSIDHistoryData>();
	}

	/// <summary>
	/// Accounts of the domain carrying SID history from another domain.
	/// </summary>
	public class HealthcheckSIDHistoryData
	{
		/// <summary>
		/// The source domain's name, or its SID when it could not be resolved.
		/// </summary>
		public string FriendlyName { get; set; }

		public string DomainSid { get; set; }

		public DateTime FirstDate { get; set; }

		public DateTime LastDate { get; set; }

		public int Count { get; set; }

		[XmlIgnore]
		public DomainKey Domain
		{
			get { return DomainKey.Create(FriendlyName, DomainSid); }
		}
	}

	public class HealthCheckTrustData
	{
		public string TrustPartner { get; set; }

		public string SID { get; set; }

		public string NetBiosName { get; set; }

		public int TrustType { get; set; }

		public int TrustAttributes { get; set; }

		public int TrustDirection { get; set; }

		public DateTime CreationDate { get; set; }

		public bool IsActive { get; set; }

		/// <summary>
		/// The domains reached through that trust.
		/// </summary>
		public List<HealthCheckTrustDomainInfoData> KnownDomains { get; set; } = new List<HealthCheckTrustDomainInfoData>();

		[XmlIgnore]
		public DomainKey Domain
		{
			get { return DomainKey.Create(TrustPartner, SID, NetBiosName); }
		}
	}

	public class HealthCheckTrustDomainInfoData
	{
		public string DnsName { get; set; }

		public string NetbiosName { get; set; }

		public string Sid { get; set; }

		[XmlIgnore]
		public DomainKey Domain
		{
			get { return DomainKey.Create(DnsName, Sid, NetbiosName); }
		}
	}
}
