// Stand-in for Grasshopper's kernel (no registry serves Grasshopper): document objects, components
// and their parameters, and a document that solves its expired objects as Grasshopper does.
using System.Collections;
using System.Drawing;

namespace Grasshopper.Kernel;

public enum GH_ParamAccess { item, list }

public enum GH_Exposure { hidden = -1, primary = 2 }

public abstract class GH_AssemblyInfo
{
    public abstract string Name { get; }
    public abstract Bitmap? Icon { get; }
    public abstract string Description { get; }
    public abstract Guid Id { get; }
    public abstract string AuthorName { get; }
    public abstract string AuthorContact { get; }
    public abstract string AssemblyVersion { get; }
}

public interface IGH_Attributes
{
    PointF Pivot { get; set; }
}

public interface IGH_DocumentObject
{
    string Name { get; }
    string NickName { get; }
    IGH_Attributes? Attributes { get; }
    void CreateAttributes();
    GH_Document? OnPingDocument();
}

public interface IGH_Param : IGH_DocumentObject
{
    bool Optional { get; set; }
    IList<IGH_Param> Sources { get; }
    void AddSource(IGH_Param source);
    /// <summary>The values the host sets on an input, and those a solution puts on an output.</summary>
    List<object?> Values { get; }
}

public interface IGH_Component : IGH_DocumentObject
{
    GH_ComponentParamServer Params { get; }
}

public interface IGH_InstanceDescription
{
    string Name { get; }
    string Category { get; }
    string SubCategory { get; }
}

public interface IGH_ObjectProxy
{
    IGH_InstanceDescription Desc { get; }
    bool Obsolete { get; }
    GH_Exposure Exposure { get; }
    IGH_DocumentObject CreateInstance();
}

public interface IGH_DataAccess
{
    bool GetData<T>(int index, ref T destination);
    bool SetData(int paramIndex, object? data);
    bool SetDataList(int paramIndex, IEnumerable data);
}

public abstract class GH_DocumentObject : IGH_DocumentObject
{
    sealed class ObjectAttributes : IGH_Attributes
    {
        public PointF Pivot { get; set; }
    }

    protected GH_DocumentObject(string name, string nickname)
    {
        Name = name;
        NickName = nickname;
    }

    public string Name { get; }
    public string NickName { get; }
    public Guid InstanceGuid { get; } = Guid.NewGuid();
    public IGH_Attributes? Attributes { get; private set; }
    public void CreateAttributes() => Attributes = new ObjectAttributes();
    public GH_Document? OnPingDocument() => Document;

    internal GH_Document? Document { get; set; }
    internal bool Expired { get; set; } = true;
    /// <summary>The parameters this object reads from: a parameter is its own input.</summary>
    internal abstract IEnumerable<Param> Inputs { get; }
    internal abstract void Solve();
}

/// <summary>A parameter: a component's input or output, or a single parameter object on the canvas
/// (its own input and output).</summary>
sealed class Param : GH_DocumentObject, IGH_Param
{
    readonly object? _default;

    public Param(string name, string nickname, GH_DocumentObject? owner = null, object? defaultValue = null)
        : base(name, nickname)
    {
        Owner = owner ?? this;
        _default = defaultValue;
    }

    internal GH_DocumentObject Owner { get; }
    public bool Optional { get; set; }
    public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();
    public List<object?> Values { get; } = new();

    public void AddSource(IGH_Param source) => Sources.Add(source);

    /// <summary>Inputs come from the sources, else the values the host set, else the default.</summary>
    internal List<object?> Collect() => Sources.Count > 0
        ? Sources.SelectMany(s => s.Values).ToList()
        : Values.Count > 0 ? Values.ToList() : _default is null ? new() : new() { _default };

    internal override IEnumerable<Param> Inputs => new[] { this };

    internal override void Solve()
    {
        if (Sources.Count == 0) return;
        var data = Collect();
        Values.Clear();
        Values.AddRange(data);
    }
}

public sealed class GH_ComponentParamServer
{
    public List<IGH_Param> Input { get; } = new();
    public List<IGH_Param> Output { get; } = new();
}

public sealed class GH_InputParamManager
{
    readonly GH_Component _owner;

    internal GH_InputParamManager(GH_Component owner) => _owner = owner;

    public IGH_Param this[int index] => _owner.Params.Input[index];

    /// <summary>
    /// This stub ignores the description and access arguments, whereas Grasshopper's input manager
    /// stores both on the new parameter.
    /// </summary>
    public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default)
        => Add(name, nickname, @default);

    public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default)
        => Add(name, nickname, @default);

    int Add(string name, string nickname, object @default)
    {
        _owner.Params.Input.Add(new Param(name, nickname, _owner, @default));
        return _owner.Params.Input.Count - 1;
    }
}

public sealed class GH_OutputParamManager
{
    readonly GH_Component _owner;

    internal GH_OutputParamManager(GH_Component owner) => _owner = owner;

    public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access)
        => Add(name, nickname);

    public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
        => Add(name, nickname);

    int Add(string name, string nickname)
    {
        _owner.Params.Output.Add(new Param(name, nickname, _owner));
        return _owner.Params.Output.Count - 1;
    }
}

public abstract class GH_Component : GH_DocumentObject, IGH_Component
{
    sealed class DataAccess : IGH_DataAccess
    {
        readonly GH_Component _component;

        public DataAccess(GH_Component component) => _component = component;

        /// <summary>
        /// This stub hands over only an item that already is a T. Grasshopper instead tries to
        /// convert the item to T before it returns false.
        /// </summary>
        public bool GetData<T>(int index, ref T destination)
        {
            var data = ((Param)_component.Params.Input[index]).Collect();
            if (data.Count == 0 || data[0] is not T value) return false;
            destination = value;
            return true;
        }

        public bool SetData(int paramIndex, object? data) => SetDataList(paramIndex, new[] { data });

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            var values = _component.Params.Output[paramIndex].Values;
            values.Clear();
            values.AddRange(data.Cast<object?>());
            return true;
        }
    }

    /// <summary>
    /// This stub discards the description, category and subcategory arguments, whereas
    /// Grasshopper's component keeps them as properties.
    /// </summary>
    protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        : base(name, nickname)
    {
        RegisterInputParams(new GH_InputParamManager(this));
        RegisterOutputParams(new GH_OutputParamManager(this));
    }

    /// <summary>
    /// Here the component GUID is a virtual that defaults to the type's GUID, whereas in
    /// Grasshopper each component must declare its own.
    /// </summary>
    public virtual Guid ComponentGuid => GetType().GUID;
    protected virtual Bitmap? Icon => null;
    public string Message { get; set; } = "";
    public GH_ComponentParamServer Params { get; } = new();

    protected abstract void RegisterInputParams(GH_InputParamManager pManager);
    protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
    protected abstract void SolveInstance(IGH_DataAccess DA);

    internal override IEnumerable<Param> Inputs => Params.Input.Cast<Param>();

    internal override void Solve()
    {
        foreach (var output in Params.Output) output.Values.Clear();
        SolveInstance(new DataAccess(this));
    }
}

public sealed class GH_Document : IDisposable
{
    public delegate void GH_ScheduleDelegate(GH_Document doc);

    readonly List<GH_DocumentObject> _objects = new();
    readonly List<GH_ScheduleDelegate> _scheduled = new();
    bool _solving;

    public IReadOnlyList<IGH_DocumentObject> Objects => _objects;

    /// <summary>A new object is expired, so the next solution solves it.</summary>
    public bool AddObject(IGH_DocumentObject docObject, bool update)
    {
        var obj = (GH_DocumentObject)docObject;
        obj.Document = this;
        obj.Expired = true;
        _objects.Add(obj);
        if (update) NewSolution(false);
        return true;
    }

    /// <summary>Solves the expired objects, each after the objects it reads from; then runs the
    /// callbacks scheduled meanwhile, and solves what they expired.</summary>
    public void NewSolution(bool expireAllObjects)
    {
        if (_solving) return;
        if (expireAllObjects) _objects.ForEach(o => o.Expired = true);
        _solving = true;
        try
        {
            foreach (var obj in _objects.ToList()) Solve(obj);
        }
        finally { _solving = false; }

        var callbacks = _scheduled.ToList();
        _scheduled.Clear();
        callbacks.ForEach(callback => callback(this));
        if (callbacks.Count > 0) NewSolution(false);
    }

    static void Solve(GH_DocumentObject obj)
    {
        if (!obj.Expired) return;
        obj.Expired = false;
        foreach (var source in obj.Inputs.SelectMany(p => p.Sources).Cast<Param>())
            Solve(source.Owner);
        obj.Solve();
    }

    /// <summary>The callback runs once the current solution has finished (at once when none runs);
    /// no timer is kept here, so the delay is not waited.</summary>
    public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
    {
        _scheduled.Add(callback);
        if (!_solving) NewSolution(false);
    }

    public void Dispose() => _objects.Clear();
}
