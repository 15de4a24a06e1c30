using CalmeNo.Core.Execution;
using CalmeNo.Core.Net;
using CalmeNo.Core.Tools;
using Rhino.PlugIns;
using Rhino.UI;

namespace CalmeNo.Plugin.UI;

/// <summary>
/// The Rhino plug-in. Holds the state, backend client and tool executor that the panel's view
/// model shares.
/// </summary>
public class SolraNixPlugin : PlugIn
{
    /// <summary>The plug-in Rhino loaded last.</summary>
    public static SolraNixPlugin Instance { get; private set; } = null!;

    public PluginState State { get; } = PluginState.Load();
    public HttpAdapter Http { get; } = new();
    public ToolExecutor Executor { get; } = new();

    public SolraNixPlugin()
    {
        Instance = this;
    }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        // The stored token lets a previous login carry over a restart.
        if (!string.IsNullOrEmpty(State.AuthToken))
            Http.SetToken(State.AuthToken);
        RhinoToolRegistry.RegisterAll(Executor);
        Panels.RegisterPanel(this, typeof(SolraNixPanel), "SolraNix", null);
        return LoadReturnCode.Success;
    }
}
