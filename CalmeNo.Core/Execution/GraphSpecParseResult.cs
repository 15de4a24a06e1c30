using System.Text.Json;
using CalmeNo.Core.Models;

namespace CalmeNo.Core.Execution;

public class GraphSpecParseResult
{
    public GraphSpec? Spec { get; init; }
    public List<string> Errors { get; init; } = new();
    /// <summary>
    /// A spec that also carries errors still counts as a failure.
    /// </summary>
    public bool Ok => Spec is not null && Errors.Count == 0;
    public string ErrorSummary => Errors.Count == 0 ? "" : string.Join("; ", Errors);

    public static GraphSpecParseResult Fail(params string[] errors)
        => new() { Spec = null, Errors = errors.ToList() };
}
