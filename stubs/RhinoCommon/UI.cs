// Stand-in for RhinoCommon's panel registry (no registry serves RhinoCommon). No Eto platform is
// served, so an opened panel is recorded, not drawn.
using System.Drawing;
using Rhino.PlugIns;

namespace Rhino.UI;

public static class Panels
{
    static readonly HashSet<Guid> Registered = new();
    static readonly HashSet<Guid> Open = new();

    /// <summary>A panel is known by its class's GUID.</summary>
    public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Icon? icon)
        => Registered.Add(panelType.GUID);

    public static void OpenPanel(Guid panelId)
    {
        if (Registered.Contains(panelId)) Open.Add(panelId);
    }

    public static bool IsPanelVisible(Guid panelId) => Open.Contains(panelId);
}
