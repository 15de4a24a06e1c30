using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Rhino;
using System.Text.Json;

namespace CalmeNo.Core.Execution;

public static class EscapeHatchCSharp
{
    // Script globals exposed to submitted code
    public class ScriptGlobals
    {
        /// <summary>
        /// The lowercase name is what submitted scripts use, since members of the globals object
        /// are in scope as bare identifiers. Renaming it breaks existing scripts.
        /// </summary>
        public RhinoDoc doc { get; set; } = null!;
    }

    public static ToolStepResult ExecuteCode(
        RhinoDoc doc,
        Dictionary<string, JsonElement> p)
    {
        // A missing key and a non-string value both fail here. GetString below would throw for any
        // other value kind.
        if (!p.TryGetValue("code", out var codeEl) || codeEl.ValueKind != JsonValueKind.String)
            return ToolStepResult.Fail("execute_rhino_code: 'code' parameter is required.");

        var code = codeEl.GetString() ?? "";
        if (string.IsNullOrWhiteSpace(code))
            return ToolStepResult.Fail("execute_rhino_code: 'code' is empty.");

        try
        {
            var globals = new ScriptGlobals { doc = doc };

            var options = ScriptOptions.Default
                .WithReferences(
                    typeof(RhinoDoc).Assembly,                  // RhinoCommon
                    typeof(Rhino.Geometry.Point3d).Assembly,
                    typeof(System.Drawing.Color).Assembly)
                .WithImports(
                    "System",
                    "System.Collections.Generic",
                    "System.Linq",
                    "Rhino",
                    "Rhino.Geometry",
                    "Rhino.DocObjects",
                    "Rhino.DocObjects.Tables",
                    "Rhino.Display");

            // This blocks until evaluation finishes. The result is the value of the script's final
            // expression, or null when there is none.
            var result = CSharpScript.EvaluateAsync<object>(code, options, globals)
                .GetAwaiter().GetResult();

            // A redraw failure is swallowed so that a script that already ran is still reported as
            // succeeded.
            try { doc.Views.Redraw(); } catch { }
            return ToolStepResult.Ok("Code executed. Result: " + (result?.ToString() ?? "(no return value)"));
        }
        catch (Microsoft.CodeAnalysis.Scripting.CompilationErrorException ex)
        {
            // All diagnostics are joined into a single line.
            return ToolStepResult.Fail(
                $"Compile error: {string.Join("; ", ex.Diagnostics)}");
        }
        catch (Exception ex)
        {
            var inner = ex.InnerException is { } ie
                ? $" (inner: {ie.GetType().Name}: {ie.Message})"
                : "";
            return ToolStepResult.Fail(
                $"Runtime error: {ex.GetType().Name}: {ex.Message}{inner}{ExtractScriptFrame(ex.StackTrace)}");
        }
    }

    /// <summary>The first stack frame that belongs to the submitted script, or the first frame
    /// that carries a line number.</summary>
    private static string ExtractScriptFrame(string? stack)
    {
        if (string.IsNullOrEmpty(stack)) return "";
        // Splitting on '\n' leaves a trailing '\r' on CRLF traces, which Trim removes.
        foreach (var line in stack.Split('\n'))
        {
            var t = line.Trim();
            // "Submission#" marks frames compiled from the script. Failing that, the first frame
            // with a line number is used.
            if (t.Contains("Submission#") || (t.StartsWith("at ") && t.Contains(":line ")))
                return " — at " + t;
        }
        return "";
    }
}
