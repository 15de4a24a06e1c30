// Stand-in for RhinoCommon's PythonScript (no registry serves RhinoCommon), handing on to the
// IronPython package: `import Rhino` works, `scriptcontext.doc` is the active document and
// `rhinoscriptsyntax` imports (as an empty module: no script here calls into it).
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;

namespace Rhino.Runtime;

public sealed class PythonScript
{
    readonly ScriptEngine _engine = Python.CreateEngine();

    PythonScript() => _engine.Runtime.LoadAssembly(typeof(RhinoDoc).Assembly);

    public static PythonScript? Create() => new();

    /// <summary>Python errors come out as exceptions.</summary>
    public bool ExecuteScript(string script)
    {
        Python.CreateModule(_engine, "scriptcontext").SetVariable("doc", RhinoDoc.ActiveDoc);
        Python.CreateModule(_engine, "rhinoscriptsyntax");
        _engine.Execute(script, _engine.CreateScope());
        return true;
    }
}
