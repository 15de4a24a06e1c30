namespace CalmeNo.Core;

/// <summary>Which output surface the model targets.</summary>
public static class RhinoOutputMode
{
    public const string Script = "script";
    public const string Graph  = "graph";
    /// <summary>
    /// Context key under which one of the mode values above is sent.
    /// </summary>
    public const string ContextKey = "rhino_mode";
}

/// <summary>Tool name carried on PlanCall.Tool.</summary>
public static class RhinoTools
{
    /// <summary>
    /// These must match the names passed to ToolExecutor.Register, which compares case-sensitively.
    /// </summary>
    public const string ExecuteCSharp = "execute_rhino_code";
    public const string ExecutePython = "execute_rhino_python";
    public const string EmitGhGraph   = "emit_gh_graph";
}
