// Stand-in for RhinoCommon's display types (no registry serves RhinoCommon). There is no renderer
// here: a capture is a blank bitmap of the asked size.
using System.Drawing;

namespace Rhino.Display;

public sealed class ViewTable
{
    public RhinoView? ActiveView { get; } = new();

    /// <summary>Nothing is drawn here, so there is nothing to redraw.</summary>
    public void Redraw() { }
}

public sealed class RhinoView
{
    public Bitmap CaptureToBitmap(Size size) => new(size.Width, size.Height);

    public Bitmap CaptureToBitmap(Size size, DisplayModeDescription mode) => new(size.Width, size.Height);
}

public sealed class DisplayModeDescription
{
    static readonly string[] Modes = { "Wireframe", "Shaded", "Rendered" };

    DisplayModeDescription() { }

    public static DisplayModeDescription? FindByName(string englishName)
        => Modes.Contains(englishName, StringComparer.OrdinalIgnoreCase) ? new DisplayModeDescription() : null;
}
