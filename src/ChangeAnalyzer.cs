/*
 * Finds domains that appear or disappear across a report history by walking backward from a
 * reference date in steps of StepDate days. At each step, the reports valid at that date are
 * turned into a node model using the owner references. That model is compared with the one built
 * for the next later step, and each difference becomes a ChangeAnalyzed record.
 */
using System;
using System.Collections.Generic;
using PingCastle.Data;
using PingCastle.Healthcheck;

namespace JalleRio
{
    public class ChangeAnalyzer
	{
        public PingCastleReportHistoryCollection<HealthcheckData> consolidation { get; set; }
        public OwnerInformationReferences Entities { get; set; }
        public DateTime ReferenceDate { get; set; }
        /// <summary>
        /// Days between two snapshots. It is static, so it is shared by every instance.
        /// </summary>
        public static int StepDate = 7;

        public ChangeAnalyzer(DateTime ReferenceDate, PingCastleReportHistoryCollection<HealthcheckData> consolidation, OwnerInformationReferences Entities)
        {
            this.consolidation = consolidation;
            this.Entities = Entities;
            this.ReferenceDate = ReferenceDate;
        }

        /// <summary>
        /// Walks from ReferenceDate down to the history's earliest date, so the first snapshot only
        /// seeds previousnodes. Each later pass compares a snapshot with the one StepDate days
        /// after it. Example with ReferenceDate on the 15th, MinDate on the 1st and StepDate 7:
        /// snapshots are built for the 15th, 8th and 1st, giving two comparisons. If ReferenceDate
        /// is before MinDate, no snapshot is built and the list is empty.
        /// </summary>
        public List<ChangeAnalyzed> Analyze()
        {
            List<ChangeAnalyzed> result = new List<ChangeAnalyzed>();
            DateTime mindate = consolidation.MinDate;
            DateTime currentpointer = ReferenceDate;
            GraphNodeCollection previousnodes = null;
            while (currentpointer >= mindate)
            {
                GraphNodeCollection nodes = GraphNodeCollection.BuildModel(consolidation.GetDataReportAtDate(currentpointer), Entities);
                if (previousnodes != null)
                {
                    // The older snapshot is passed as previousnodes and the later one as newnodes.
                    CheckDifferences(result, nodes, currentpointer, previousnodes, currentpointer.AddDays(ChangeAnalyzer.StepDate));
                }
                currentpointer = currentpointer.AddDays(-ChangeAnalyzer.StepDate);
                previousnodes = nodes;
            }
            return result;
        }

        /// <summary>
        /// A domain in the older model but missing from the newer one is reported Removed, and one
        /// only in the newer model is Discovered. Both kinds take newDate, the later snapshot's
        /// date, and the entity comes from whichever model holds the node.
        /// </summary>
        void CheckDifferences(List<ChangeAnalyzed> output, GraphNodeCollection previousnodes, DateTime previousDate, GraphNodeCollection newnodes, DateTime newDate)
        {
            // removed
            foreach (GraphNode node in previousnodes)
            {
                GraphNode nodepresent = newnodes.Locate(node.Domain);
                if (nodepresent == null)
                {
                    ChangeAnalyzed change = new ChangeAnalyzed();
                    output.Add(change);
                    change.Domain = node.Domain;
                    change.Status = ChangeStatus.Removed;
                    change.Date = newDate;
                    change.Entity = node.Entity;
                }
            }
            // discovered
            foreach (GraphNode node in newnodes)
            {
                GraphNode nodepresent = previousnodes.Locate(node.Domain);
                if (nodepresent == null)
                {
                    ChangeAnalyzed change = new ChangeAnalyzed();
                    output.Add(change);
                    change.Domain = node.Domain;
                    change.Status = ChangeStatus.Discovered;
                    change.Date = newDate;
                    change.Entity = node.Entity;
                }
            }
        }
    }
}
