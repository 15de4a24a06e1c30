using System.Collections.Generic;
using System.Linq;

namespace CalmeNo.Grasshopper.Graph;

/// <summary>
/// Outcome of building a generated Grasshopper graph into a document.
/// </summary>
public sealed class GraphBuildResult
{
    public int NodesPlaced { get; init; }
    public int WiresMade { get; init; }
    public List<string> Errors { get; init; } = new List<string>();
    public List<string> Warnings { get; init; } = new List<string>();
    /// <summary>
    /// A build that placed no nodes counts as failed even when no errors were recorded.
    /// </summary>
    public bool Ok => Errors.Count == 0 && NodesPlaced > 0;
    /// <summary>
    /// Errors come before warnings, all joined with "; "; it is empty when neither list has
    /// entries.
    /// </summary>
    public string Summary => string.Join("; ", Errors.Concat(Warnings));
}
