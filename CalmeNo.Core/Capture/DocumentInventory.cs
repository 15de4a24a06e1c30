/*
 * Builds a dictionary snapshot of a Rhino document: the total object count, the model units and up
 * to maxListed per-object descriptions. Build walks the objects from Enumerate and passes each one
 * to Describe. Each step sits in its own catch, so a failing object, property or document still
 * yields a result holding whatever was gathered.
 */
namespace CalmeNo.Core.Capture;

public static class DocumentInventory
{
    public const int MaxListedObjects = 200;

    public static Dictionary<string, object?> Build(Rhino.RhinoDoc doc, int maxListed = MaxListedObjects)
    {
        var collected = new List<Dictionary<string, object?>>();
        var total = 0;
        try
        {
            // The total counts every object, while the list stops at maxListed, so "total" can
            // exceed "listed"; if this read throws, total stays 0.
            total = doc.Objects.Count;
            foreach (var obj in Enumerate(doc).Take(maxListed))
            {
                try
                {
                    var desc = Describe(doc, obj);
                    // Describe returns null for objects without geometry, so those are left out of
                    // "listed" but still counted in "total".
                    if (desc != null) collected.Add(desc);
                }
                catch { /* one bad object must not sink the whole inventory */ }
            }
        }
        catch { /* no document */ }

        // Units are read even when enumeration failed, because SafeUnits falls back to "Unknown"
        // on its own.
        return new Dictionary<string, object?>
        {
            ["total"] = total,
            ["listed"] = collected.Count,
            ["units"] = SafeUnits(doc),
            ["objects"] = collected,
        };
    }

    static IEnumerable<Rhino.DocObjects.RhinoObject> Enumerate(Rhino.RhinoDoc doc)
    {
        try
        {
            var list = doc.Objects.GetObjectList(Rhino.DocObjects.ObjectType.AnyObject).ToList();
            // An empty typed list falls back to enumerating doc.Objects directly, and if that
            // throws too, an empty list is returned.
            if (list.Count > 0) return list;
        }
        catch { /* fall through */ }
        try { return doc.Objects.ToList(); }
        catch { return new List<Rhino.DocObjects.RhinoObject>(); }
    }

    static Dictionary<string, object?>? Describe(Rhino.RhinoDoc doc, Rhino.DocObjects.RhinoObject obj)
    {
        if (obj?.Geometry == null) return null;
        var d = new Dictionary<string, object?>
        {
            ["name"] = string.IsNullOrWhiteSpace(obj.Attributes.Name) ? "(unnamed)" : obj.Attributes.Name,
            ["type"] = obj.ObjectType.ToString(),
        };
        try
        {
            var layer = doc.Layers.FindIndex(obj.Attributes.LayerIndex);
            if (layer != null) d["layer"] = layer.Name;
        }
        catch { }
        try
        {
            // A non-accurate box is faster but may be looser than the geometry; invalid boxes add
            // no min or max keys.
            var bb = obj.Geometry.GetBoundingBox(accurate: false);
            if (bb.IsValid)
            {
                d["min"] = new[] { Round(bb.Min.X), Round(bb.Min.Y), Round(bb.Min.Z) };
                d["max"] = new[] { Round(bb.Max.X), Round(bb.Max.Y), Round(bb.Max.Z) };
            }
        }
        catch { }
        try
        {
            // The range check keeps negative indices (such as -1) and out-of-range indices from
            // reaching doc.Materials.
            if (obj.Attributes.MaterialIndex >= 0 && obj.Attributes.MaterialIndex < doc.Materials.Count)
            {
                var mat = doc.Materials[obj.Attributes.MaterialIndex]?.Name;
                if (!string.IsNullOrWhiteSpace(mat)) d["material"] = mat;
            }
        }
        catch { }
        return d;
    }

    /// <summary>
    /// Rounds to one decimal place, so 12.37 becomes 12.4.
    /// </summary>
    static double Round(double v) => Math.Round(v, 1);

    static string SafeUnits(Rhino.RhinoDoc doc)
    {
        try { return doc.ModelUnitSystem.ToString(); }
        catch { return "Unknown"; }
    }
}
