// Stand-in for Grasshopper's component library (no registry serves Grasshopper): one proxy for
// every type GraphVocabulary names, with the category, subcategory and parameters that Grasshopper
// shows for it. Library components compute nothing: there is no geometry kernel here.
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new();
    }
}

namespace Grasshopper.Kernel
{
    public sealed class GH_ComponentServer
    {
        // Name|Category|SubCategory[|inputs|outputs], each parameter as Name:NickName. A row with
        // no parameters is a single parameter object.
        static readonly string[] Table =
        {
            "Number Slider|Params|Input", "Panel|Params|Input", "Boolean Toggle|Params|Input",
            "Point|Params|Geometry", "Curve|Params|Geometry", "Surface|Params|Geometry",
            "Brep|Params|Geometry", "Geometry|Params|Geometry",
            "Number|Params|Primitive", "Integer|Params|Primitive",
            "Construct Point|Vector|Point|X coordinate:X,Y coordinate:Y,Z coordinate:Z|Point:Pt",
            "Vector 2Pt|Vector|Vector|Point A:A,Point B:B,Unitize:U|Vector:V,Length:L",
            "Vector XYZ|Vector|Vector|X component:X,Y component:Y,Z component:Z|Vector:V,Length:L",
            "Unit X|Vector|Vector|Factor:F|Unit vector:V",
            "Unit Y|Vector|Vector|Factor:F|Unit vector:V",
            "Unit Z|Vector|Vector|Factor:F|Unit vector:V",
            "XY Plane|Vector|Plane|Origin:O|Plane:P",
            "Plane Normal|Vector|Plane|Origin:O,Z-Axis:Z|Plane:P",
            "Distance|Vector|Point|Point A:A,Point B:B|Distance:D",
            "Addition|Maths|Operators|A:A,B:B|Result:R",
            "Subtraction|Maths|Operators|A:A,B:B|Result:R",
            "Multiplication|Maths|Operators|A:A,B:B|Result:R",
            "Division|Maths|Operators|A:A,B:B|Result:R",
            "Pi|Maths|Util|Factor:N|Output:y",
            "Series|Sets|Sequence|Start:S,Step:N,Count:C|Series:S",
            "Range|Sets|Sequence|Domain:D,Steps:N|Range:R",
            "List Item|Sets|List|List:L,Index:i,Wrap:W|Item:i",
            "Line|Curve|Primitive|Start Point:A,End Point:B|Line:L",
            "Line SDL|Curve|Primitive|Start:S,Direction:D,Length:L|Line:L",
            "Circle|Curve|Primitive|Plane:P,Radius:R|Circle:C",
            "Circle CNR|Curve|Primitive|Center:C,Normal:N,Radius:R|Circle:C",
            "Arc|Curve|Primitive|Plane:P,Radius:R,Angle:A|Arc:A,Length:L",
            "Rectangle|Curve|Primitive|Plane:P,X Size:X,Y Size:Y,Radius:R|Rectangle:R,Length:L",
            "PolyLine|Curve|Spline|Vertices:V,Closed:C|Polyline:Pl",
            "Interpolate|Curve|Spline|Vertices:V,Degree:D,Periodic:P,KnotStyle:K|Curve:C,Length:L,Domain:D",
            "Nurbs Curve|Curve|Spline|Vertices:V,Degree:D,Periodic:P|Curve:C,Length:L,Domain:D",
            "Extrude|Surface|Freeform|Base:B,Direction:D|Extrusion:E",
            "Loft|Surface|Freeform|Curves:C,Options:O|Loft:L",
            "Revolution|Surface|Freeform|Profile Curve:P,Revolution Axis:A,Angle Domain:D|Surface:S",
            "Sweep1|Surface|Freeform|Rail:R,Sections:S,Miter:M|Brep:S",
            "Pipe|Surface|Freeform|Curve:C,Radius:R,Caps:E|Pipe:P",
            "Boundary Surfaces|Surface|Freeform|Edges:E,Plane:P|Surfaces:S",
            "Center Box|Surface|Primitive|Base:B,X:X,Y:Y,Z:Z|Box:B",
            "Sphere|Surface|Primitive|Base:B,Radius:R|Sphere:S",
            "Cylinder|Surface|Primitive|Base:B,Radius:R,Length:L|Cylinder:C",
            "Move|Transform|Euclidean|Geometry:G,Motion:T|Geometry:G,Transform:X",
            "Rotate|Transform|Euclidean|Geometry:G,Angle:A,Plane:P|Geometry:G,Transform:X",
            "Scale|Transform|Affine|Geometry:G,Center:C,Factor:F|Geometry:G,Transform:X",
            "Mirror|Transform|Euclidean|Geometry:G,Plane:P|Geometry:G,Transform:X",
            "Linear Array|Transform|Array|Geometry:G,Direction:D,Count:N|Geometry:G,Transform:X",
            "Polar Array|Transform|Array|Geometry:G,Plane:P,Count:N,Angle:A|Geometry:G,Transform:X",
        };

        public IEnumerable<IGH_ObjectProxy> ObjectProxies { get; } = Table.Select(row => new Proxy(row.Split('|'))).ToList();

        sealed class Proxy : IGH_ObjectProxy, IGH_InstanceDescription
        {
            readonly string[] _row;

            public Proxy(string[] row) => _row = row;

            public IGH_InstanceDescription Desc => this;
            public string Name => _row[0];
            public string Category => _row[1];
            public string SubCategory => _row[2];
            /// <summary>
            /// Every proxy reports itself as not obsolete and of primary exposure, whereas
            /// Grasshopper gives each library component its own values.
            /// </summary>
            public bool Obsolete => false;
            public GH_Exposure Exposure => GH_Exposure.primary;

            /// <summary>
            /// A row for a parameter object becomes a plain Param with no default value. So a
            /// Number Slider or Boolean Toggle here holds nothing until a value is set, unlike
            /// Grasshopper's, which always holds a current value.
            /// </summary>
            public IGH_DocumentObject CreateInstance() => _row.Length == 3
                ? new Param(Name, Name)
                : new LibraryComponent(Name, Category, SubCategory, _row[3], _row[4]);
        }

        sealed class LibraryComponent : GH_Component
        {
            /// <summary>
            /// The nickname repeats the full name and the description is empty, whereas
            /// Grasshopper's library components carry their own nicknames and descriptions.
            /// </summary>
            public LibraryComponent(string name, string category, string subCategory, string inputs, string outputs)
                : base(name, name, "", category, subCategory)
            {
                AddPorts(Params.Input, inputs);
                AddPorts(Params.Output, outputs);
            }

            void AddPorts(List<IGH_Param> ports, string list)
            {
                foreach (var port in list.Split(','))
                {
                    var names = port.Split(':');
                    ports.Add(new Param(names[0], names[1], this));
                }
            }

            // The ports come from the library table, added by the constructor.
            protected override void RegisterInputParams(GH_InputParamManager pManager) { }
            protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }
            protected override void SolveInstance(IGH_DataAccess DA) { }
        }
    }
}
