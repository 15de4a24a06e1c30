using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace CalmeNo.Grasshopper;

/// <summary>
/// Assembly-level metadata Grasshopper reads to display the loaded plugin
/// in its Help → Plug-ins panel.
/// </summary>
public class SolraNixAssemblyInfo : GH_AssemblyInfo
{
    public override string Name => "SolraNix";

    // 24 px brand mark (SolraNixIcons resource) — Grasshopper resizes for its display.
    public override Bitmap Icon => SolraNixIcons.Mark;

    public override string Description =>
        "Generative geometry from natural-language prompts via the SolraNix backend.";

    public override Guid Id => new("8C5F8A50-0001-4F9D-9B17-3F5A21C4FA01");

    public override string AuthorName => "SolraNix";

    public override string AuthorContact => "https://vendor.example";

    public override string AssemblyVersion =>
        typeof(SolraNixAssemblyInfo).Assembly.GetName().Version?.ToString(3) ?? "unknown";
}
