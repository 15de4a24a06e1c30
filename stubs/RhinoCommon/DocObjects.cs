// Stand-in for RhinoCommon's document objects and tables (no registry serves RhinoCommon).
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint { None = 0, Point = 1, Curve = 4, AnyObject = 0xFFFFFFFF }

    public sealed class ObjectAttributes
    {
        public string? Name { get; set; }
        public int LayerIndex { get; set; }
        public int MaterialIndex { get; set; } = -1;
    }

    public sealed class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry) => Geometry = geometry;
        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; } = new();
        /// <summary>
        /// Only points and line curves get a type here; any other geometry gives None, so
        /// GetObjectList never returns it. Rhino, by contrast, gives every object its proper type.
        /// </summary>
        public ObjectType ObjectType => Geometry switch
        {
            Point => ObjectType.Point,
            LineCurve => ObjectType.Curve,
            _ => ObjectType.None
        };
        public bool IsDeleted { get; internal set; }
    }

    public sealed class Layer
    {
        public string Name { get; set; } = "";
    }

    public sealed class Material
    {
        public string Name { get; set; } = "";
    }
}

namespace Rhino.DocObjects.Tables
{
    using System.Collections;

    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _objects = new();

        internal ObjectTable(RhinoDoc doc) => _doc = doc;

        public int Count => _objects.Count;

        public IEnumerable<RhinoObject> GetObjectList(ObjectType filter)
            => _objects.Where(o => (o.ObjectType & filter) != 0).ToList();

        public Guid AddPoint(Point3d point) => Add(new Point(point));

        public Guid AddLine(Point3d from, Point3d to) => Add(new LineCurve(from, to));

        /// <summary>Each add joins the open undo record, if any.</summary>
        Guid Add(GeometryBase geometry)
        {
            var obj = new RhinoObject(geometry);
            _objects.Add(obj);
            _doc.RecordAdded(obj);
            return obj.Id;
        }

        internal void Remove(RhinoObject obj)
        {
            _objects.Remove(obj);
            obj.IsDeleted = true;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class LayerTable
    {
        readonly List<Layer> _layers = new() { new Layer { Name = "Default" } };

        public Layer? FindIndex(int index) => index >= 0 && index < _layers.Count ? _layers[index] : null;
    }

    public sealed class MaterialTable
    {
        readonly List<Material> _materials = new();

        public int Count => _materials.Count;
        public Material this[int index] => _materials[index];
    }
}
