/*
 * Turns a configuration plus a set of healthcheck reports into per-domain statistics grouped three
 * ways: per BU, per BU and entity, and overall. LoadReports is the single entry point and fixes
 * the order. It picks or builds the configuration, builds the score recomputer from its exceptions
 * and migrations, rescores every report that has rules, then computes statistics, which read the
 * rescored GlobalScore. Each trust is counted as migration, unsafe or safe. A trust is a migration
 * when the configuration lists a migration between the two domains, in either direction, valid at
 * the report's date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PingCastle.Healthcheck;
using JalleRio.OfficeUtil;
using PingCastle.Data;
using JalleRio.Model;

namespace JalleRio
{
    public class DomainsInformationAndStatistics : MigrationChecker
	{
        /// <summary>
        /// Days a report may age before it is late. ReportInTime uses Step+1, so with 7 a report
        /// exactly 8 days old is no longer in time.
        /// </summary>
        public static int Step = 7;

        public IDomainConfiguration DomainConfigurationData { get; private set; }
        public BUStatistics GlobalStatistic { get; private set; }
        public List<BUStatistics> BUStatistics { get; private set; }
        public List<BUStatistics> EntityStatistics { get; private set; }
        public ReportScoreAndTrustRecomputer recomputer { get; private set; }
        /// <summary>
        /// Reference time for report freshness; DateTime.MaxValue means the current time is used
        /// instead.
        /// </summary>
        public DateTime ReportDate = DateTime.Now;

        public DomainsInformationAndStatistics(IDomainConfiguration DomainConfiguration)
        {
            this.DomainConfigurationData = DomainConfiguration;
        }

        public void LoadReports(PingCastleReportCollection<HealthcheckData> Consolidation, DateTime ReportDate)
        {
            this.ReportDate = ReportDate;
            // With no configuration, one is generated from the reports, so every audited domain
            // still gets an entry.
            if (DomainConfigurationData == null)
            {
                DomainConfigurationData = DomainConfiguration.LoadWithoutConfigurationFile(Consolidation);
            }
            // Built here, so a configuration made from the reports is seen by the recomputer too.
            this.recomputer = new ReportScoreAndTrustRecomputer(DomainConfigurationData.Exceptions, DomainConfigurationData.Migrations);
            RecomputeScores(Consolidation);
            ComputeStatistics(Consolidation);
        }
        void RecomputeScores(PingCastleReportCollection<HealthcheckData> Consolidation)
        {
            foreach (HealthcheckData data in Consolidation)
            {
                if (data.RiskRules != null)
                {
                    recomputer.RecomputeScore(data);
                }
            }
        }
        /// <summary>
        /// Finds the bucket whose BU matches ignoring case, and whose Entity also matches unless
        /// BUOnly is true; if none matches, it appends a new one. BU-only buckets leave Entity
        /// unset.
        /// </summary>
        BUStatistics LocateAndCreateEntity(bool BUOnly, EntityMapDetail detail, List<BUStatistics> AllStats)
        {
            BUStatistics current = null;
            foreach (BUStatistics stat in AllStats)
            {
                if (string.Equals(stat.BU, detail.BU, StringComparison.InvariantCultureIgnoreCase)
                    && (BUOnly || string.Equals(stat.Entity, detail.Entity, StringComparison.InvariantCultureIgnoreCase)))
                {
                    current = stat;
                    break;
                }
            }
            if (current == null)
            {
                current = new BUStatistics();
                AllStats.Add(current);
                current.BU = detail.BU;
                if (!BUOnly)
                {
                    current.Entity = detail.Entity;
                }
            }
            return current;
        }
        void ComputeStatistics(PingCastleReportCollection<HealthcheckData> Consolidation)
        {
            BUStatistics = new List<BUStatistics>();
            EntityStatistics = new List<BUStatistics>();
            GlobalStatistic = new BUStatistics();
            // Entries marked Removed or OutOfScope are skipped entirely, so they create no bucket.
            foreach (EntityMapDetail entity in DomainConfigurationData.Entities)
            {
                if (entity.Status != DomainStatus.Removed
                    && entity.Status != DomainStatus.OutOfScope)
                {
                    BUStatistics current = LocateAndCreateEntity(true, entity, this.BUStatistics);
                    BUStatistics currentEntity = LocateAndCreateEntity(false, entity, this.EntityStatistics);
                    // A "<NoAD>" entry still creates its BU and entity buckets but adds no domain
                    // to them.
                    if (!entity.Domain.DomainName.Equals("<NoAD>", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The same DomainStatistics object is added to the BU, entity and global
                        // lists, so later changes show in all three.
                        DomainStatistics domain = new DomainStatistics();
                        current.Domains.Add(domain);
                        currentEntity.Domains.Add(domain);
                        GlobalStatistic.Domains.Add(domain);
                        domain.Domain = entity.Domain.DomainName;
                        domain.Entity = entity.Entity;
                        if (entity.Status == DomainStatus.Derogation)
                        {
                            domain.Derogation = true;
                        }
                        // Without a matching report, the domain stays in the lists as not audited,
                        // with no report data.
                        HealthcheckData data = Consolidation.GetDomain(entity.Domain);
                        if (data != null)
                        {
                            domain.Audited = true;
                            domain.LastReport = data.GenerationDate;
                            domain.RiskLevel = data.GlobalScore;
                            // Freshness bands, with dt as the reference time: under 8 days is one
                            // week, 8 to under 32 days is one month, and 32 or more is more than a
                            // month. Example: a report 10 days before dt fails AddDays(8) > dt but
                            // passes AddDays(32) > dt, so only ReportInOneMonth is set.
                            // ReportInTime equals ReportInOneWeek while Step is 7.
                            DateTime dt = this.ReportDate == DateTime.MaxValue ? DateTime.Now : this.ReportDate;
                            domain.ReportInTime = data.GenerationDate.AddDays(Step+1) > dt;
                            domain.ReportInOneWeek = data.GenerationDate.AddDays(8) > dt;
                            domain.ReportInOneMonth = data.GenerationDate.AddDays(8) <= dt && data.GenerationDate.AddDays(32) > dt;
                            domain.ReportInMoreThanOneMonth = data.GenerationDate.AddDays(32) <= dt;
                            // A null trust list counts as no trusts. A trust is a migration if the
                            // report's own domain, or any domain known through the trust, has a
                            // valid migration with the trusted domain. Otherwise SID filtering
                            // decides: "No" counts as unsafe and any other answer as safe.
                            foreach (HealthCheckTrustData trust in data.Trusts ?? new List<HealthCheckTrustData>())
                            {
                                bool migration = IsMigrationTrust(data.GenerationDate, data.Domain, trust.Domain);
                                if (!migration)
                                {
                                    foreach (HealthCheckTrustDomainInfoData knowndomain in trust.KnownDomains)
                                    {
                                        migration = IsMigrationTrust(data.GenerationDate, knowndomain.Domain, trust.Domain);
                                        if (migration)
                                        {
                                            break;
                                        }
                                    }
                                }
                                if (migration)
                                {
                                    domain.MigrationTrusts++;
                                }
                                else
                                {
                                    if (TrustAnalyzer.GetSIDFiltering(trust) == "No")
                                    {
                                        domain.UnsafeTrusts++;
                                    }
                                    else
                                    {
                                        domain.SafeTrusts++;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks both orientations, so a migration listed as A to B also covers a trust seen from
        /// B to A.
        /// </summary>
        public bool IsMigrationTrust(DateTime evaluationDate, DomainKey source, DomainKey destination)
        {
            if (IsMigrationTrustOriented(source, destination, evaluationDate))
            {
                return true;
            }
            else if (IsMigrationTrustOriented(destination, source, evaluationDate))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true at the first migration with this exact source and target whose window
        /// contains evaluationDate, bounds inclusive. A matching pair outside its window is traced
        /// and the scan continues, so another entry for the same pair can still match.
        /// </summary>
        private bool IsMigrationTrustOriented(DomainKey source, DomainKey destination, DateTime evaluationDate)
        {
            bool result = false;
            foreach (MigrationDetail md in DomainConfigurationData.Migrations)
            {
                if (md.Source == source
                    && md.Target == destination)
                {
                    if (evaluationDate >= md.StartMigration
                    && evaluationDate <= md.EndMigration)
                    {
                        result = true;
                        break;
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("Trust from " + source + " to " + destination + " ignored cause of an evaluation Date not valid");
                    }
                }
            }
            return result;
        }
    }
}
