// Part of the stand-in for the health-check assembly (see stubs/ in the README).
using System.Collections;
using System.Collections.Generic;
using PingCastle.Data;

namespace PingCastle.Healthcheck
{
	/// <summary>
	/// A link of the domain graph: the trust it comes from, seen from the domain that reported it,
	/// or null for a domain reached through a trust.
	/// </summary>
	public class GraphEdge
	{
		public GraphNode Source { get; set; }

		public GraphNode Destination { get; set; }

		public HealthCheckTrustData Trust { get; set; }

		public HealthcheckData Report { get; set; }
	}

	public class GraphNode
	{
		public GraphNode(DomainKey domain)
		{
			Domain = domain;
			Trusts = new Dictionary<DomainKey, GraphEdge>();
		}

		public DomainKey Domain { get; private set; }

		public OwnerInformation Entity { get; set; }

		/// <summary>
		/// The links of this node, keyed by the partner's domain.
		/// </summary>
		public Dictionary<DomainKey, GraphEdge> Trusts { get; private set; }

		public HealthcheckData HealthCheckData { get; set; }
	}

	public class GraphNodeCollection : IEnumerable<GraphNode>
	{
		private readonly List<GraphNode> nodes = new List<GraphNode>();

		private OwnerInformationReferences entities;

		public static GraphNodeCollection BuildModel(IEnumerable<HealthcheckData> reports, OwnerInformationReferences entities)
		{
			GraphNodeCollection result = new GraphNodeCollection();
			result.entities = entities;
			foreach (HealthcheckData report in reports)
			{
				result.LocateOrCreate(report.Domain).HealthCheckData = report;
			}
			foreach (HealthcheckData report in reports)
			{
				GraphNode node = result.Locate(report.Domain);
				foreach (HealthCheckTrustData trust in report.Trusts ?? new List<HealthCheckTrustData>())
				{
					GraphNode partner = result.LocateOrCreate(trust.Domain);
					result.Link(node, partner, trust, report);
					foreach (HealthCheckTrustDomainInfoData known in trust.KnownDomains)
					{
						result.Link(partner, result.LocateOrCreate(known.Domain), null, report);
					}
				}
			}
			return result;
		}

		private void Link(GraphNode source, GraphNode destination, HealthCheckTrustData trust, HealthcheckData report)
		{
			if (source == destination || source.Trusts.ContainsKey(destination.Domain))
				return;
			GraphEdge edge = new GraphEdge { Source = source, Destination = destination, Trust = trust, Report = report };
			source.Trusts[destination.Domain] = edge;
			if (!destination.Trusts.ContainsKey(source.Domain))
				destination.Trusts[source.Domain] = edge;
		}

		private GraphNode LocateOrCreate(DomainKey domain)
		{
			GraphNode node = Locate(domain);
			if (node == null)
			{
				node = new GraphNode(domain);
				if (entities != null)
				{
					foreach (OwnerInformation owner in entities)
					{
						if (owner.Domain == domain)
						{
							node.Entity = owner;
							break;
						}
					}
				}
				nodes.Add(node);
			}
			return node;
		}

		public GraphNode Locate(DomainKey domain)
		{
			foreach (GraphNode node in nodes)
			{
				if (node.Domain == domain)
					return node;
			}
			return null;
		}

		public IEnumerator<GraphNode> GetEnumerator()
		{
			return nodes.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
