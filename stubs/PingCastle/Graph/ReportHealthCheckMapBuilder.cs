// Part of the stand-in for the health-check assembly (see stubs/ in the README).
// It writes the map's nodes and links as data and as tables; the drawing of the real page is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using PingCastle.Data;
using PingCastle.Healthcheck;

namespace PingCastle.Graph.Reporting
{
	public class ReportHealthCheckMapBuilder
	{
		private readonly PingCastleReportCollection<HealthcheckData> reports;
		private readonly OwnerInformationReferences entities;

		public ReportHealthCheckMapBuilder(PingCastleReportCollection<HealthcheckData> reports, OwnerInformationReferences entities)
		{
			this.reports = reports;
			this.entities = entities;
			FullNodeMap = true;
		}

		public Action<string> Log { get; set; }

		public MigrationChecker migrationChecker { get; set; }

		public bool FullNodeMap { get; set; }

		public string CenterDomainForSimpliedGraph { get; set; }

		public void GenerateReportFile(string file)
		{
			GraphNodeCollection model = GraphNodeCollection.BuildModel(reports, entities);
			List<GraphNode> nodes = new List<GraphNode>();
			List<GraphEdge> edges = new List<GraphEdge>();
			if (FullNodeMap)
			{
				foreach (GraphNode node in model)
				{
					nodes.Add(node);
					foreach (GraphEdge edge in node.Trusts.Values)
					{
						if (!edges.Contains(edge))
							edges.Add(edge);
					}
				}
			}
			else
			{
				WalkFromCenter(model, nodes, edges);
			}
			File.WriteAllText(file, BuildPage(nodes, edges), Encoding.UTF8);
		}

		/// <summary>
		/// Breadth-first walk from the center, keeping each node with the link that reached it.
		/// </summary>
		private void WalkFromCenter(GraphNodeCollection model, List<GraphNode> nodes, List<GraphEdge> edges)
		{
			GraphNode center = null;
			if (!string.IsNullOrEmpty(CenterDomainForSimpliedGraph))
			{
				foreach (GraphNode node in model)
				{
					if (string.Equals(node.Domain.DomainName, CenterDomainForSimpliedGraph, StringComparison.OrdinalIgnoreCase))
					{
						center = node;
						break;
					}
				}
				if (center == null && Log != null)
					Log("The domain " + CenterDomainForSimpliedGraph + " was not found in the map: centering on the domain with the most links");
			}
			if (center == null)
			{
				foreach (GraphNode node in model)
				{
					if (center == null || node.Trusts.Count > center.Trusts.Count)
						center = node;
				}
			}
			if (center == null)
				return;
			Queue<GraphNode> queue = new Queue<GraphNode>();
			nodes.Add(center);
			queue.Enqueue(center);
			while (queue.Count > 0)
			{
				GraphNode current = queue.Dequeue();
				foreach (GraphEdge edge in current.Trusts.Values)
				{
					GraphNode next = edge.Source == current ? edge.Destination : edge.Source;
					if (nodes.Contains(next))
						continue;
					nodes.Add(next);
					edges.Add(edge);
					queue.Enqueue(next);
				}
			}
		}

		private string GetLinkStatus(GraphEdge edge)
		{
			if (migrationChecker != null && migrationChecker.IsMigrationTrust(edge.Report.GenerationDate, edge.Source.Domain, edge.Destination.Domain))
				return "migration";
			if (edge.Trust == null)
				return "Unknown";
			return TrustAnalyzer.GetSIDFiltering(edge.Trust);
		}

		private string BuildPage(List<GraphNode> nodes, List<GraphEdge> edges)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<!DOCTYPE html>\r\n<html>\r\n<head>\r\n<meta charset=\"utf-8\">\r\n<title>Active Directory map</title>\r\n</head>\r\n<body>\r\n");
			sb.Append("<h1>Active Directory map</h1>\r\n<script type=\"application/json\" id=\"nodes\">\r\n[\r\n");
			for (int i = 0; i < nodes.Count; i++)
			{
				GraphNode node = nodes[i];
				sb.Append(i == 0 ? "    {\r\n" : "   ,{\r\n");
				sb.Append("      \"id\": " + i + "\r\n");
				sb.Append("      ,\"name\": " + Json(node.Domain.DomainName) + "\r\n");
				sb.Append("      ,\"sid\": " + Json(node.Domain.DomainSID) + "\r\n");
				if (node.HealthCheckData != null)
					sb.Append("      ,\"score\": " + node.HealthCheckData.GlobalScore + "\r\n");
				if (node.Entity != null)
					sb.Append(node.Entity.GetJasonOutput());
				sb.Append("    }\r\n");
			}
			sb.Append("]\r\n</script>\r\n<script type=\"application/json\" id=\"links\">\r\n[\r\n");
			for (int i = 0; i < edges.Count; i++)
			{
				GraphEdge edge = edges[i];
				sb.Append(i == 0 ? "    {" : "   ,{");
				sb.Append("\"source\": " + nodes.IndexOf(edge.Source) + ", \"target\": " + nodes.IndexOf(edge.Destination));
				sb.Append(", \"direction\": " + Json(GetDirection(edge)) + ", \"sidfiltering\": " + Json(GetLinkStatus(edge)) + "}\r\n");
			}
			sb.Append("]\r\n</script>\r\n");
			sb.Append("<h2>Domains</h2>\r\n<table border=\"1\">\r\n<tr><th>Domain</th><th>SID</th><th>Score</th><th>Owner</th></tr>\r\n");
			foreach (GraphNode node in nodes)
			{
				sb.Append("<tr><td>" + Html(node.Domain.DomainName) + "</td><td>" + Html(node.Domain.DomainSID) + "</td><td>"
					+ (node.HealthCheckData != null ? node.HealthCheckData.GlobalScore.ToString() : "") + "</td><td>"
					+ Html(node.Entity != null ? node.Entity.GetJasonOutput() : null) + "</td></tr>\r\n");
			}
			sb.Append("</table>\r\n<h2>Links</h2>\r\n<table border=\"1\">\r\n<tr><th>Source</th><th>Target</th><th>Direction</th><th>SID filtering</th></tr>\r\n");
			foreach (GraphEdge edge in edges)
			{
				sb.Append("<tr><td>" + Html(edge.Source.Domain.DomainName) + "</td><td>" + Html(edge.Destination.Domain.DomainName) + "</td><td>"
					+ Html(GetDirection(edge)) + "</td><td>" + Html(GetLinkStatus(edge)) + "</td></tr>\r\n");
			}
			sb.Append("</table>\r\n</body>\r\n</html>\r\n");
			return sb.ToString();
		}

		private static string GetDirection(GraphEdge edge)
		{
			return edge.Trust == null ? "Known through a trust" : TrustAnalyzer.GetTrustDirection(edge.Trust.TrustDirection);
		}

		private static string Json(string value)
		{
			if (value == null)
				return "null";
			return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}

		private static string Html(string value)
		{
			return value == null ? "" : WebUtility.HtmlEncode(value);
		}
	}
}
