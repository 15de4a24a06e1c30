/*
 * Lists installed Rhino plug-ins that do not ship with Rhino, with their name, load state and
 * version. Plug-ins whose names contain a jewelry-suite marker are flagged and get their command
 * names attached. Each plug-in and the whole walk are wrapped in catches, so failures only shorten
 * the list. The Rhino version is added when it can be read.
 */
namespace CalmeNo.Core.Capture;

public static class HostCapabilities
{
    public const int MaxCommandsPerPlugIn = 80;

    public const int MaxPlugIns = 40;

    /// <summary>
    /// Markers are matched as case-insensitive substrings of the plug-in name, so spaced and
    /// unspaced spellings need separate entries.
    /// </summary>
    static readonly string[] JewelrySuiteMarkers =
        { "MatrixGold", "Matrix Gold", "RhinoGold", "Gemvision", "Clayoo", "Panther", "Peacock" };

    public static Dictionary<string, object?> Build()
    {
        var plugins = new List<Dictionary<string, object?>>();
        var jewelry = new List<string>();

        try
        {
            var installed = Rhino.PlugIns.PlugIn.GetInstalledPlugIns();
            foreach (var plugIn in installed)
            {
                // Only kept entries count toward the cap; plug-ins skipped as built-in or nameless
                // do not use up a slot.
                if (plugins.Count >= MaxPlugIns) break;
                try
                {
                    var info = Rhino.PlugIns.PlugIn.GetPlugInInfo(plugIn.Key);
                    if (info == null) continue;
                    if (info.ShipsWithRhino) continue;
                    // Falls back to the name from the installed-plug-ins map when the info name is
                    // blank.
                    var name = string.IsNullOrWhiteSpace(info.Name) ? plugIn.Value : info.Name;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    var isJewelry = JewelrySuiteMarkers.Any(m =>
                        name.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0);

                    var entry = new Dictionary<string, object?>
                    {
                        ["name"] = name,
                        ["loaded"] = info.IsLoaded,
                    };
                    if (!string.IsNullOrWhiteSpace(info.Version))
                        entry["version"] = info.Version;

                    if (isJewelry)
                    {
                        entry["jewelry_suite"] = true;
                        jewelry.Add(name);
                        var commands = SafeCommandNames(info);
                        if (commands.Count > 0)
                        {
                            // The list is cut at MaxCommandsPerPlugIn, but command_count keeps the
                            // full count: 95 commands give 80 names and a count of 95.
                            entry["commands"] = commands.Take(MaxCommandsPerPlugIn).ToList();
                            entry["command_count"] = commands.Count;
                        }
                    }
                    plugins.Add(entry);
                }
                catch { /* skip one bad plug-in */ }
            }
        }
        catch { /* host unavailable */ }

        var caps = new Dictionary<string, object?>
        {
            ["plugins"] = plugins,
            ["jewelry_suites"] = jewelry,
        };
        try { caps["rhino_version"] = Rhino.RhinoApp.Version.ToString(); }
        catch { }
        return caps;
    }

    static List<string> SafeCommandNames(Rhino.PlugIns.PlugInInfo info)
    {
        try
        {
            var names = info.CommandNames;
            if (names == null) return new List<string>();
            // Blank names are dropped, case-only duplicates are merged into the first spelling
            // seen, and the rest are sorted case-insensitively.
            return names
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch { return new List<string>(); }
    }
}
