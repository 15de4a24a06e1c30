using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace CalmeNo.Plugin.UI;

/// <summary>
/// `SolraNix` opens the panel, where the user logs in and runs prompts.
/// </summary>
public class SolraNixCommand : Command
{
    public override string EnglishName => "SolraNix";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        Panels.OpenPanel(SolraNixPanel.PanelId);
        return Result.Success;
    }
}
