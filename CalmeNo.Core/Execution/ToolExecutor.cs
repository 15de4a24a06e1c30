/*
 * Dispatches plan calls to handlers registered under exact, case-sensitive tool names, turning the
 * call's JSON object parameters into a dictionary. Every call runs inside its own undo record.
 * With rollbackOnFailure, the call goes through GuardedExecution, using RhinoExecutionUndo to map
 * its interface onto RhinoDoc undo calls. ExecuteAll runs calls in order and stops at the first
 * failure.
 */
using System.Text.Json;
using Rhino;
using CalmeNo.Core.Models;

namespace CalmeNo.Core.Execution;

public delegate ToolStepResult ToolHandler(
    RhinoDoc doc,
    Dictionary<string, JsonElement> parameters);

public class ToolExecutor
{
    readonly Dictionary<string, ToolHandler> _handlers =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Registering a name again replaces the earlier handler.
    /// </summary>
    public void Register(string toolName, ToolHandler handler)
        => _handlers[toolName] = handler;

    public ToolStepResult ExecuteOne(RhinoDoc doc, PlanCall call,
                                      bool rollbackOnFailure = false)
    {
        if (!_handlers.TryGetValue(call.Tool, out var handler))
            return ToolStepResult.Fail($"Unknown tool '{call.Tool}'.");

        var paramsDict = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Non-object parameters such as arrays or null produce an empty dictionary, and a repeated
        // property name keeps its last value.
        if (call.Params.ValueKind == JsonValueKind.Object)
            foreach (var prop in call.Params.EnumerateObject())
                paramsDict[prop.Name] = prop.Value;

        if (rollbackOnFailure)
        {
            return GuardedExecution.Run(
                new RhinoExecutionUndo(doc, call.Tool),
                () => handler(doc, paramsDict));
        }

        var record = doc.BeginUndoRecord($"SolraNix: {call.Tool}");
        try
        {
            return handler(doc, paramsDict);
        }
        finally
        {
            // The record is closed even when the handler throws, but the exception still
            // propagates, unlike the guarded path, which turns it into a failed result.
            doc.EndUndoRecord(record);
        }
    }

    sealed class RhinoExecutionUndo : IExecutionUndo
    {
        readonly RhinoDoc _doc;
        readonly string _tool;

        public RhinoExecutionUndo(RhinoDoc doc, string tool)
        {
            _doc = doc;
            _tool = tool;
        }

        public uint Begin() => _doc.BeginUndoRecord($"SolraNix: {_tool}");
        public uint CurrentRecord => _doc.CurrentUndoRecordSerialNumber;
        public uint NextRecord => _doc.NextUndoRecordSerialNumber;
        public bool MarkerWasUndone { get; private set; }

        /// <summary>
        /// Rhino runs the callback when this event is undone, which sets MarkerWasUndone for
        /// GuardedExecution to check.
        /// </summary>
        public bool AddMarker() => _doc.AddCustomUndoEvent(
            "SolraNix execution boundary",
            (_, _) => MarkerWasUndone = true);
        public bool End(uint record) => _doc.EndUndoRecord(record);

        public bool Undo()
        {
            // If the undo leaves a record open under the serial that was next before the call,
            // that record is closed. The result is true only when the undo and any such close
            // succeed and no record or undo remains active.
            var record = _doc.NextUndoRecordSerialNumber;
            var undone = _doc.Undo();
            if (_doc.CurrentUndoRecordSerialNumber == record &&
                _doc.NextUndoRecordSerialNumber == record + 1)
            {
                undone &= _doc.EndUndoRecord(record);
            }
            return undone &&
                   _doc.CurrentUndoRecordSerialNumber == 0 &&
                   !_doc.UndoActive;
        }
    }

    public List<ToolStepResult> ExecuteAll(RhinoDoc doc,
                                            IEnumerable<PlanCall> calls,
                                            bool rollbackOnFailure = false)
    {
        var results = new List<ToolStepResult>();
        foreach (var call in calls)
        {
            var r = ExecuteOne(doc, call, rollbackOnFailure);
            results.Add(r);
            // The failed result is still added, and the calls after it never run.
            if (!r.Success) break;
        }
        return results;
    }
}
