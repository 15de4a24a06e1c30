using CalmeNo.Core.Execution;

namespace CalmeNo.Core.Tools;

public static class RhinoToolRegistry
{
    public static void RegisterAll(ToolExecutor executor)
    {
        executor.Register("execute_rhino_code",   EscapeHatchCSharp.ExecuteCode);
        executor.Register("execute_rhino_python", EscapeHatchPython.ExecuteCode);
    }
}
