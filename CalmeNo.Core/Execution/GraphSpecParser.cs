/*
 * Nodes are read before edges because each edge endpoint is checked against the ids the node pass
 * accepted. Edges are still added to the spec after a bad endpoint, since any error already rules
 * the spec out. A missing nodes list or a non-object root stops at the first check, so no edge is
 * looked at.
 */
using System.Text.Json;
using CalmeNo.Core.Models;

namespace CalmeNo.Core.Execution;

/// <summary>
/// Reads a gh-graph/1 definition (the emit_gh_graph call's params: nodes and edges) into a
/// GraphSpec; every problem found is listed, and any problem leaves Spec null.
/// </summary>
public static class GraphSpecParser
{
    public static GraphSpecParseResult Parse(PlanCall call) => Parse(call.Params);

    public static GraphSpecParseResult Parse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            return GraphSpecParseResult.Fail("The graph must be a JSON object.");
        // A missing, non-array or empty nodes list fails with this one error, before any node or
        // edge is examined.
        if (!root.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array
            || nodes.GetArrayLength() == 0)
            return GraphSpecParseResult.Fail("The graph has no nodes.");

        var spec = new GraphSpec();
        var errors = new List<string>();
        // Ordinal comparison makes ids that differ only in case, such as "a" and "A", two separate
        // nodes.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in nodes.EnumerateArray())
        {
            var id = Text(node, "id");
            var type = Text(node, "type");
            // For a repeated id, the first node with that id stays in Nodes and each later one
            // only adds an error.
            if (id is null || type is null)
                errors.Add($"Node {node.GetRawText()} needs an id and a type.");
            else if (!ids.Add(id))
                errors.Add($"Node id '{id}' is repeated.");
            else
                spec.Nodes.Add(new GraphNode { Id = id, Type = type });
        }

        // Edges are optional: when they are absent or not an array, the result is a graph of
        // unconnected nodes.
        if (root.TryGetProperty("edges", out var edges) && edges.ValueKind == JsonValueKind.Array)
        {
            foreach (var edge in edges.EnumerateArray())
            {
                var from = Text(edge, "from");
                var to = Text(edge, "to");
                foreach (var end in new[] { from, to })
                {
                    if (!GraphEndpoint.TryParse(end, out var endpoint))
                        errors.Add($"Edge endpoint '{end}' is not 'nodeId:port'.");
                    else if (!ids.Contains(endpoint.NodeId))
                        errors.Add($"Edge endpoint '{end}' names no node.");
                }
                spec.Edges.Add(new GraphEdge { From = from ?? "", To = to ?? "" });
            }
        }

        return errors.Count > 0
            ? GraphSpecParseResult.Fail(errors.ToArray())
            : new GraphSpecParseResult { Spec = spec };
    }

    /// <summary>
    /// Returns null for a non-object element, a missing or non-string property, or blank text.
    /// Callers therefore treat all of these as absent, for example a node given as a bare string.
    /// </summary>
    static string? Text(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;
}
