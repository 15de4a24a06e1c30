/*
 * Maps short, case-insensitive type keys from a graph description onto Grasshopper components and
 * creates instances of them. Each entry holds the component's display name plus the category and
 * subcategory it is published under. Resolve looks up the key, then scans the component server's
 * proxies for a visible, non-obsolete one with that display name, and asks it to create an
 * instance. Knows and TypeNames let callers check or list keys without scanning proxies.
 */
namespace CalmeNo.Grasshopper.Graph
{
    using System.Collections.Generic;
    using global::Grasshopper;
    using global::Grasshopper.Kernel;

    public static class GraphVocabulary
    {
        /// <summary>
        /// The OrdinalIgnoreCase comparer makes "numberslider" and "NumberSlider" hit the same
        /// entry. A duplicate key in this initializer would throw when the type is first used,
        /// because the collection initializer calls Add for each pair.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, VocabularyEntry> Entries = new Dictionary<string, VocabularyEntry>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "NumberSlider", new VocabularyEntry("Number Slider", "Params", "Input") },
            { "Panel", new VocabularyEntry("Panel", "Params", "Input") },
            { "BooleanToggle", new VocabularyEntry("Boolean Toggle", "Params", "Input") },
            { "PointParam", new VocabularyEntry("Point", "Params", "Geometry") },
            { "CurveParam", new VocabularyEntry("Curve", "Params", "Geometry") },
            { "SurfaceParam", new VocabularyEntry("Surface", "Params", "Geometry") },
            { "BrepParam", new VocabularyEntry("Brep", "Params", "Geometry") },
            { "GeometryParam", new VocabularyEntry("Geometry", "Params", "Geometry") },
            { "NumberParam", new VocabularyEntry("Number", "Params", "Primitive") },
            { "IntegerParam", new VocabularyEntry("Integer", "Params", "Primitive") },
            { "ConstructPoint", new VocabularyEntry("Construct Point", "Vector", "Point") },
            { "Vector2Pt", new VocabularyEntry("Vector 2Pt", "Vector", "Vector") },
            { "VectorXYZ", new VocabularyEntry("Vector XYZ", "Vector", "Vector") },
            { "UnitX", new VocabularyEntry("Unit X", "Vector", "Vector") },
            { "UnitY", new VocabularyEntry("Unit Y", "Vector", "Vector") },
            { "UnitZ", new VocabularyEntry("Unit Z", "Vector", "Vector") },
            { "XYPlane", new VocabularyEntry("XY Plane", "Vector", "Plane") },
            { "PlaneNormal", new VocabularyEntry("Plane Normal", "Vector", "Plane") },
            { "Distance", new VocabularyEntry("Distance", "Vector", "Point") },
            { "Addition", new VocabularyEntry("Addition", "Maths", "Operators") },
            { "Subtraction", new VocabularyEntry("Subtraction", "Maths", "Operators") },
            { "Multiplication", new VocabularyEntry("Multiplication", "Maths", "Operators") },
            { "Division", new VocabularyEntry("Division", "Maths", "Operators") },
            { "Pi", new VocabularyEntry("Pi", "Maths", "Util") },
            { "Series", new VocabularyEntry("Series", "Sets", "Sequence") },
            { "Range", new VocabularyEntry("Range", "Sets", "Sequence") },
            { "ListItem", new VocabularyEntry("List Item", "Sets", "List") },
            { "Line", new VocabularyEntry("Line", "Curve", "Primitive") },
            { "LineSDL", new VocabularyEntry("Line SDL", "Curve", "Primitive") },
            { "Circle", new VocabularyEntry("Circle", "Curve", "Primitive") },
            { "CircleCNR", new VocabularyEntry("Circle CNR", "Curve", "Primitive") },
            { "Arc", new VocabularyEntry("Arc", "Curve", "Primitive") },
            { "Rectangle", new VocabularyEntry("Rectangle", "Curve", "Primitive") },
            { "Polyline", new VocabularyEntry("PolyLine", "Curve", "Primitive") },
            { "Interpolate", new VocabularyEntry("Interpolate", "Curve", "Spline") },
            { "NurbsCurve", new VocabularyEntry("Nurbs Curve", "Curve", "Spline") },
            { "Extrude", new VocabularyEntry("Extrude", "Surface", "Freeform") },
            { "Loft", new VocabularyEntry("Loft", "Surface", "Freeform") },
            { "Revolution", new VocabularyEntry("Revolution", "Surface", "Freeform") },
            { "Sweep1", new VocabularyEntry("Sweep1", "Surface", "Freeform") },
            { "Pipe", new VocabularyEntry("Pipe", "Surface", "Freeform") },
            { "BoundarySurface", new VocabularyEntry("Boundary Surfaces", "Surface", "Freeform") },
            { "CenterBox", new VocabularyEntry("Center Box", "Surface", "Primitive") },
            { "Sphere", new VocabularyEntry("Sphere", "Surface", "Primitive") },
            { "Cylinder", new VocabularyEntry("Cylinder", "Surface", "Primitive") },
            { "Move", new VocabularyEntry("Move", "Transform", "Euclidean") },
            { "Rotate", new VocabularyEntry("Rotate", "Transform", "Euclidean") },
            { "Scale", new VocabularyEntry("Scale", "Transform", "Affine") },
            { "Mirror", new VocabularyEntry("Mirror", "Transform", "Euclidean") },
            { "LinearArray", new VocabularyEntry("Linear Array", "Transform", "Array") },
            { "PolarArray", new VocabularyEntry("Polar Array", "Transform", "Array") }
        };

        /// <summary>
        /// A case-insensitive key check only; it does not confirm that a matching component is
        /// installed, so Resolve can still return null for a known key.
        /// </summary>
        public static bool Knows(string type)
        {
            return Entries.ContainsKey(type);
        }

        /// <summary>
        /// Yields the keys as written in the initializer, not the display names.
        /// </summary>
        public static IEnumerable<string> TypeNames => Entries.Keys;

        /// <summary>
        /// Returns null either when the key is unknown or when no proxy carries the entry's display
        /// name.
        /// </summary>
        public static IGH_DocumentObject? Resolve(string type)
        {
            if (!Entries.TryGetValue(type, out var entry))
                return null;

            // The null-conditional turns a missing proxy into a null result instead of an
            // exception.
            return FindProxy(entry)?.CreateInstance();
        }

        // Several proxies can be published under one name, so prefer the one whose
        // category and subcategory match the entry rather than the first match.
        private static IGH_ObjectProxy? FindProxy(VocabularyEntry entry)
        {
            IGH_ObjectProxy? nameOnly = null;
            // Every call walks the full proxy list, so the cost grows with the number of loaded
            // components.
            foreach (var proxy in Instances.ComponentServer.ObjectProxies)
            {
                // Obsolete and hidden proxies are skipped even when their name matches, so they
                // are never returned, not even as a fallback.
                if (proxy is null || proxy.Obsolete || proxy.Exposure == GH_Exposure.hidden)
                    continue;
                // The proxy's display name must equal CanonicalName, ignoring case; for the
                // "Vector2Pt" key that is "Vector 2Pt", not the key itself.
                if (proxy.Desc is null
                    || !string.Equals(proxy.Desc.Name, entry.CanonicalName, System.StringComparison.OrdinalIgnoreCase))
                    continue;

                bool categoryMatches = string.Equals(proxy.Desc.Category, entry.Category, System.StringComparison.OrdinalIgnoreCase);
                // A null subcategory counts as a match, so only the category then has to agree.
                bool subCategoryMatches = entry.SubCategory is null
                    || string.Equals(proxy.Desc.SubCategory, entry.SubCategory, System.StringComparison.OrdinalIgnoreCase);

                // The first proxy matching name, category and subcategory is returned at once,
                // ending the scan.
                if (categoryMatches && subCategoryMatches)
                    return proxy;

                // The ??= keeps the earliest name-only match; later name-only matches never
                // replace it.
                nameOnly ??= proxy;
            }
            // Reached only when no full match exists; this is null if no usable proxy had the name
            // at all.
            return nameOnly;
        }
    }
}
