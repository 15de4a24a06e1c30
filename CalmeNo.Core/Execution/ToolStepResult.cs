/*
 * Holds the outcome of one tool step. CanRetry defaults to true, and Fail can turn it off.
 * DocumentRolledBack is set only through an initializer, as GuardedExecution does.
 */
namespace CalmeNo.Core.Execution;

public class ToolStepResult
{
    public bool Success { get; init; }
    public bool CanRetry { get; init; } = true;
    public string? Message { get; init; }
    public string? Error { get; init; }
    public bool DocumentRolledBack { get; init; }

    public static ToolStepResult Ok(string? message = null)
        => new ToolStepResult { Success = true, Message = message };

    public static ToolStepResult Fail(string error, bool canRetry = true)
        => new ToolStepResult { Success = false, Error = error, CanRetry = canRetry };
}
