using Rhino;
using System.Text.Json;

namespace CalmeNo.Core.Execution;
// execute_rhino_python uses RhinoCommon's PythonScript class (Rhino.Runtime namespace)
// to run Python script in-process.
public static class EscapeHatchPython
{
    public static ToolStepResult ExecuteCode(
        RhinoDoc doc,
        Dictionary<string, JsonElement> p)
    {
        if (!p.TryGetValue("code", out var codeEl) || codeEl.ValueKind != JsonValueKind.String)
            return ToolStepResult.Fail("execute_rhino_python: 'code' parameter is required.");

        var code = codeEl.GetString() ?? "";
        if (string.IsNullOrWhiteSpace(code))
            return ToolStepResult.Fail("execute_rhino_python: 'code' is empty.");

        try
        {
            // Create can return null when no engine is available, so it is checked before use.
            var py = Rhino.Runtime.PythonScript.Create();
            if (py is null)
                return ToolStepResult.Fail(
                    "execute_rhino_python: no Python engine available. " +
                    "Requires Rhino 8 or later (CPython runtime).");

            // The three imports let submitted code use Rhino, scriptcontext and rs directly. Any
            // line number in an error points three lines past the submitted line.
            var wrapper =
                "import Rhino\n" +
                "import scriptcontext\n" +
                "import rhinoscriptsyntax as rs\n" +
                code;

            py.ExecuteScript(wrapper);

            try { doc.Views.Redraw(); } catch { }
            // Unlike the C# path, no result value is reported.
            return ToolStepResult.Ok("Python script executed.");
        }
        catch (Exception ex)
        {
            var inner = ex.InnerException is { } ie
                ? $" (inner: {ie.GetType().Name}: {ie.Message})"
                : "";
            return ToolStepResult.Fail($"Runtime error: {ex.GetType().Name}: {ex.Message}{inner}");
        }
    }
}
