namespace CalmeNo.Plugin.UI.ViewModels;

/// <summary>Design domain sent as context "domain"; the order matches the panel's drop-down.</summary>
public enum SolraNixDomain
{
    General,
    Architecture,
    Jewelry
}

/// <summary>What a run produces; the order matches the panel's drop-down.</summary>
public enum SolraNixOutputMode
{
    Geometry,
    Graph
}
