using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CalmeNo.Core.Models;
using GH_IO.Serialization;
using Grasshopper.Kernel;

namespace CalmeNo.Grasshopper.Graph;

/// <summary>
/// Places a parsed gh-graph/1 definition into a Grasshopper document as wired components.
/// </summary>
public static class GraphBuilder
{
    /// <summary>
    /// Horizontal spacing between placed nodes; the first node sits at origin and the rest follow
    /// in one row to its right.
    /// </summary>
    private const float NodeSpacing = 200f;

    /// <summary>
    /// Adds each node resolved through GraphVocabulary and wires each edge from an output to an
    /// input. An unknown type, an unresolvable node or a missing port becomes an error in the
    /// result; nothing here throws for a bad graph.
    /// </summary>
    public static GraphBuildResult Populate(GH_Document doc, GraphSpec spec, PointF origin = default)
    {
        var errors = new List<string>();
        var placed = new Dictionary<string, IGH_DocumentObject>(StringComparer.Ordinal);
        foreach (var node in spec.Nodes)
        {
            if (!GraphVocabulary.Knows(node.Type))
            {
                errors.Add($"Node '{node.Id}': unknown type '{node.Type}'.");
                continue;
            }
            var obj = GraphVocabulary.Resolve(node.Type);
            if (obj is null)
            {
                errors.Add($"Node '{node.Id}': no Grasshopper component found for '{node.Type}'.");
                continue;
            }
            obj.CreateAttributes();
            obj.Attributes!.Pivot = new PointF(origin.X + placed.Count * NodeSpacing, origin.Y);
            doc.AddObject(obj, false);
            placed[node.Id] = obj;
        }

        var wires = 0;
        foreach (var edge in spec.Edges)
        {
            var source = FindPort(placed, edge.From, output: true, errors);
            var target = FindPort(placed, edge.To, output: false, errors);
            if (source is null || target is null) continue;
            target.AddSource(source);
            wires++;
        }

        return new GraphBuildResult { NodesPlaced = placed.Count, WiresMade = wires, Errors = errors };
    }

    /// <summary>
    /// Finds the port an endpoint names, by index or by name or nickname (ignoring case). A
    /// parameter object is its own input and output.
    /// </summary>
    private static IGH_Param? FindPort(
        Dictionary<string, IGH_DocumentObject> placed, string raw, bool output, List<string> errors)
    {
        var side = output ? "output" : "input";
        if (!GraphEndpoint.TryParse(raw, out var endpoint))
        {
            errors.Add($"Edge endpoint '{raw}' is not 'nodeId:port'.");
            return null;
        }
        if (!placed.TryGetValue(endpoint.NodeId, out var obj))
        {
            errors.Add($"Edge endpoint '{raw}': node '{endpoint.NodeId}' was not placed.");
            return null;
        }

        IList<IGH_Param> ports = obj switch
        {
            IGH_Component component => output ? component.Params.Output : component.Params.Input,
            IGH_Param param => new[] { param },
            _ => new IGH_Param[0]
        };
        var port = endpoint.TryGetIndex(out var index)
            ? (index >= 0 && index < ports.Count ? ports[index] : null)
            : ports.FirstOrDefault(p =>
                string.Equals(p.Name, endpoint.PortRef, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.NickName, endpoint.PortRef, StringComparison.OrdinalIgnoreCase));
        if (port is null)
            errors.Add($"Edge endpoint '{raw}': '{endpoint.NodeId}' has no {side} '{endpoint.PortRef}'.");
        return port;
    }

    /// <summary>
    /// Writes the document to a .ghx file through GH_Archive; false with the reason in error when
    /// it could not.
    /// </summary>
    public static bool WriteGhx(GH_Document doc, string path, out string error)
    {
        error = "";
        try
        {
            var archive = new GH_Archive();
            if (archive.AppendObject(doc, "Definition") && archive.WriteToFile(path, true, false))
                return true;
            error = $"GH_Archive could not write '{path}'.";
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        return false;
    }
}
