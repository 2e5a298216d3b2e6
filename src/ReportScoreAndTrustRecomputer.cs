/*
 * Adjusts one healthcheck report's risk rules against configured exception windows and domain
 * migration windows, then recomputes the report's score totals. RecomputeScore walks
 * data.RiskRules once. A rule covered by an exception for the report's domain, or the wildcard
 * domain, at the report's generation date is queued for removal. Four trust and SID-history rule
 * ids are handed to a migration-specific method, which either refreshes the rule's points and
 * rationale or queues the rule as well. Queued rules are removed only after the walk, and totals
 * are then rebuilt from the rules that remain.
 */
using System;
using System.Collections.Generic;
using PingCastle.Healthcheck;
using PingCastle.Data;
using PingCastle.Rules;
using PingCastle.Healthcheck.Rules;
using JalleRio.Model;

namespace JalleRio
{
    public class ReportScoreAndTrustRecomputer
    {
        /// <summary>
        /// Exception windows read by RecomputeScore on every rule; a null list would make that
        /// inner loop throw.
        /// </summary>
        public List<ExceptionDetail> Exceptions { get; private set; }
        public List<MigrationDetail> Migrations { get; private set; }
        /// <summary>
        /// Both lists are stored by reference, so changes the caller makes to them later are seen
        /// by the next RecomputeScore call.
        /// </summary>
        public ReportScoreAndTrustRecomputer(List<ExceptionDetail> Exceptions, List<MigrationDetail> Migrations)
        {
            this.Exceptions = Exceptions;
            this.Migrations = Migrations;
        }
        /// <summary>
        /// Mutates data in place: it removes excepted or resolved rules, may rewrite Points and
        /// Rationale of the migration-aware rules, and finally refreshes the totals.
        /// </summary>
        public void RecomputeScore(HealthcheckData data)
        {
            // Removals are collected here instead of done inside the loop, because removing from
            // the collection while foreach walks it would invalidate the enumerator.
            List<HealthcheckRiskRule> rulesToRemove = new List<HealthcheckRiskRule>();
            foreach (HealthcheckRiskRule rule in data.RiskRules)
            {
                bool exception = false;
                foreach (var item in Exceptions)
                {
                    // An exception applies when its domain equals the report's domain or when its
                    // DomainName is the wildcard "*", which matches any domain.
                    if (!item.Domain.Equals(data.Domain) && item.Domain.DomainName != "*")
                        continue;
                    // Rule ids are compared ignoring case, so an exception written as s-sidhistory
                    // still matches S-SIDHistory.
                    if (!String.Equals(item.Rule, rule.RiskId, StringComparison.InvariantCultureIgnoreCase))
                        continue;
                    // Both bounds are inclusive: a report generated exactly at StartException or
                    // exactly at EndException is still covered, since only strictly earlier or
                    // strictly later dates skip.
                    if (data.GenerationDate < item.StartException)
                        continue;
                    if (item.EndException < data.GenerationDate)
                        continue;
                    // we are in an exception
                    exception = true;
                    // we remove the risk rule from the report and the score
                    rulesToRemove.Add(rule);
                    // One matching exception is enough, and stopping here keeps the rule from
                    // being queued once per matching exception.
                    break;
                }
                // Excepted rules skip the migration recompute below, so an excepted rule is not
                // also rescored.
                if (exception)
                    continue;
                // Only these four rule ids are recomputed against migrations; every other rule
                // keeps what the original analysis produced.
                switch (rule.RiskId)
                {
                    case "S-SIDHistory":
                        this.RecomputeSIDHistory(data, data.GenerationDate, this.Migrations, rule, rulesToRemove);
                        break;
                    case "S-Domain$$$":
                        this.RecomputeSIDHistoryAuditingGroup(data, data.GenerationDate, this.Migrations, rule, rulesToRemove);
                        break;
                    case "T-SIDFiltering":
                        this.RecomputeSIDFiltering(data, data.GenerationDate, this.Migrations, rule, rulesToRemove);
                        break;
                    case "T-TGTDelegation":
                        this.RecomputeTGTDelegation(data, data.GenerationDate, this.Migrations, rule, rulesToRemove);
                        break;
                }
            }
            foreach (var item in rulesToRemove)
            {
                data.RiskRules.Remove(item);
            }
            // recompute all
            List<IRuleScore> ruleScores = new List<IRuleScore>();
            foreach (IRuleScore rule in data.RiskRules)
            {
                ruleScores.Add(rule);
            }
            RuleSet<HealthcheckData>.ReComputeTotals(data, ruleScores);
        }
        /// <summary>
        /// Queues the rule when a migration active at ReferenceDate has this report's domain as its
        /// source; with no such migration the rule is left unchanged. Several matching migrations
        /// queue the same rule several times.
        /// </summary>
        private void RecomputeSIDHistoryAuditingGroup(HealthcheckData data, DateTime ReferenceDate, List<MigrationDetail> Migrations, HealthcheckRiskRule rule, List<HealthcheckRiskRule> rulesToRemove)
        {
            foreach (var item in Migrations)
            {
                // Migration windows are inclusive at both ends, in the same way as the exception
                // windows.
                if (ReferenceDate < item.StartMigration)
                    continue;
                if (item.EndMigration < ReferenceDate)
                    continue;
                if (item.Source != data.Domain)
                    continue;
                rulesToRemove.Add(rule);
            }
        }
        /// <summary>
        /// Reruns the stale SID history check with the source domains of active migrations into
        /// this domain. If the check still reports a match, the existing rule takes the new points
        /// and rationale; otherwise it is queued for removal.
        /// </summary>
        private void RecomputeSIDHistory(HealthcheckData data, DateTime ReferenceDate, List<MigrationDetail> Migrations, HealthcheckRiskRule rule, List<HealthcheckRiskRule> rulesToRemove)
        {
            HeatlcheckRuleStaledSIDHistory sidhistory = new HeatlcheckRuleStaledSIDHistory();
            List<DomainKey> domains = new List<DomainKey>();
            foreach (var item in Migrations)
            {
                if (ReferenceDate < item.StartMigration)
                    continue;
                if (item.EndMigration < ReferenceDate)
                    continue;
                if (item.Target != data.Domain)
                    continue;
                // Keeps the list distinct: two active migrations from the same source add that
                // source once.
                if (!domains.Contains(item.Source))
                    domains.Add(item.Source);
            }
            // A fresh rule instance is initialized before Analyze, the same order used by each
            // recompute method here.
            sidhistory.Initialize();
            if (sidhistory.Analyze(data, domains))
            {
                // some match
                rule.Points = sidhistory.Points;
                rule.Rationale = sidhistory.Rationale;
                return;
            }
            rulesToRemove.Add(rule);
        }
        /// <summary>
        /// Follows the RecomputeSIDHistory pattern for the SID filtering trust check, but collects
        /// the other side of every active migration in either direction: the target when this
        /// domain is the source, and the source when it is the target.
        /// </summary>
        private void RecomputeSIDFiltering(HealthcheckData data, DateTime ReferenceDate, List<MigrationDetail> Migrations, HealthcheckRiskRule rule, List<HealthcheckRiskRule> rulesToRemove)
        {
            HeatlcheckRuleTrustSIDFiltering sidfiltering = new HeatlcheckRuleTrustSIDFiltering();
            List<DomainKey> domains = new List<DomainKey>();
            foreach (var item in Migrations)
            {
                if (ReferenceDate < item.StartMigration)
                    continue;
                if (item.EndMigration < ReferenceDate)
                    continue;
                if (item.Source == data.Domain)
                {
                    if (!domains.Contains(item.Target))
                        domains.Add(item.Target);
                }
                if (item.Target == data.Domain)
                {
                    if (!domains.Contains(item.Source))
                        domains.Add(item.Source);
                }
            }
            sidfiltering.Initialize();
            if (sidfiltering.Analyze(data, domains))
            {
                // some match
                rule.Points = sidfiltering.Points;
                rule.Rationale = sidfiltering.Rationale;
                return;
            }
            rulesToRemove.Add(rule);
        }
        /// <summary>
        /// Uses the same two-way domain collection as RecomputeSIDFiltering, feeding the TGT
        /// delegation trust check; a match refreshes points and rationale, and no match queues
        /// removal.
        /// </summary>
        private void RecomputeTGTDelegation(HealthcheckData data, DateTime ReferenceDate, List<MigrationDetail> Migrations, HealthcheckRiskRule rule, List<HealthcheckRiskRule> rulesToRemove)
        {
            HeatlcheckRuleTrustTGTDelegation tgtdelegation = new HeatlcheckRuleTrustTGTDelegation();
            List<DomainKey> domains = new List<DomainKey>();
            foreach (var item in Migrations)
            {
                if (ReferenceDate < item.StartMigration)
                    continue;
                if (item.EndMigration < ReferenceDate)
                    continue;
                if (item.Source == data.Domain)
                {
                    if (!domains.Contains(item.Target))
                        domains.Add(item.Target);
                }
                if (item.Target == data.Domain)
                {
                    if (!domains.Contains(item.Source))
                        domains.Add(item.Source);
                }
            }
            tgtdelegation.Initialize();
            if (tgtdelegation.Analyze(data, domains))
            {
                // some match
                rule.Points = tgtdelegation.Points;
                rule.Rationale = tgtdelegation.Rationale;
                return;
            }
            rulesToRemove.Add(rule);
        }
    }
}
