using CalmeNo.Core.Execution;

namespace CalmeNo.Core.Tools;

public static class RhinoToolRegistry
{
    public static void RegisterAll(ToolExecutor executor)
    {
        executor.Register(RhinoTools.ExecuteCSharp, EscapeHatchCSharp.ExecuteCode);
        executor.Register(RhinoTools.ExecutePython, EscapeHatchPython.ExecuteCode);
    }
}
