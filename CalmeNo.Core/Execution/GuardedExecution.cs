/*
 * Runs one tool step inside an undo record that starts with a custom marker event. On failure, it
 * undoes only when the undo state shows exactly that record closed and nothing newer. Otherwise it
 * reports a non-retryable unsafe recovery. IExecutionUndo abstracts the document undo calls, which
 * Run makes in a fixed order: Begin, AddMarker, execute, End, then Undo.
 */
namespace CalmeNo.Core.Execution;

public interface IExecutionUndo
{
    uint Begin();
    uint CurrentRecord { get; }
    uint NextRecord { get; }
    bool AddMarker();
    bool MarkerWasUndone { get; }
    bool End(uint record);
    bool Undo();
}

public static class GuardedExecution
{
    public static ToolStepResult Run(IExecutionUndo undo, Func<ToolStepResult> execute)
    {
        uint record = undo.Begin();
        // A serial of 0 means no record was opened, so nothing runs.
        if (record == 0)
        {
            return ToolStepResult.Fail(
                "Cannot start a protected execution. Enable Rhino undo and finish any " +
                "active command before running again.",
                canRetry: false);
        }

        // Keeps the serial expected next so it can later confirm that no other record was created
        // during execution.
        var markerIndex = undo.NextRecord;
        var markerWasAdded = undo.AddMarker();
        if (!markerWasAdded)
        {
            undo.End(record);
            return ToolStepResult.Fail(
                "Cannot protect this execution with an undo marker. No script was run.",
                canRetry: false);
        }

        ToolStepResult result;
        try
        {
            result = execute();
        }
        catch (Exception ex)
        {
            // A thrown exception becomes a failed result, so the rollback checks below still run.
            result = ToolStepResult.Fail($"Runtime error: {ex.GetType().Name}: {ex.Message}");
        }

        var recordIsOpen = undo.CurrentRecord == record;
        // The record counts as compacted when it is still current and no new serial was issued
        // since the marker.
        var recordWasCompacted = recordIsOpen && undo.NextRecord == markerIndex;
        // End is attempted only while this record is still current; a successful result is
        // returned after this even if closing failed.
        var recordWasClosed = undo.CurrentRecord == record && undo.End(record);

        if (result.Success)
            return result;

        // Rollback happens only when the record stayed compacted and was closed, no record is
        // active, and the next serial is unchanged.
        if (!recordWasCompacted || !recordWasClosed ||
            undo.CurrentRecord != 0 || undo.NextRecord != markerIndex)
            return UnsafeRecovery(result);

        try
        {
            var undone = undo.Undo();
            // The marker's callback confirms that the undo actually reached this execution's
            // boundary.
            if (undone && undo.MarkerWasUndone)
                return new ToolStepResult
                {
                    Success = false,
                    Error = result.Error,
                    CanRetry = result.CanRetry,
                    DocumentRolledBack = true
                };
        }
        catch
        {
            // Document rollback failure is reported as an unsafe recovery result.
        }

        return UnsafeRecovery(result);
    }

    static ToolStepResult UnsafeRecovery(ToolStepResult result) => ToolStepResult.Fail(
        $"{result.Error}\nAutomatic repair stopped because the failed execution could not be safely rolled back. Review the document before running again.",
        canRetry: false);
}
