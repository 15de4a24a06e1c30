// Stand-in for Rhino's RhinoCommon SDK (no registry serves it): the document with its tables and
// undo records, and the application object. Only the members SolraNix, its host and its scripts call.
using System.Collections.Concurrent;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.PlugIns;

namespace Rhino;

public enum UnitSystem { None, Millimeters }

public sealed class RhinoDoc : IDisposable
{
    sealed class UndoRecord
    {
        public UndoRecord(uint serial) => Serial = serial;
        public uint Serial { get; }
        public List<RhinoObject> Added { get; } = new();
        public List<EventHandler<CustomUndoEventArgs>> Events { get; } = new();
    }

    readonly Stack<UndoRecord> _undoStack = new();
    UndoRecord? _open;
    uint _nextSerial = 1;

    RhinoDoc()
    {
        Objects = new ObjectTable(this);
    }

    /// <summary>The document the user works in; the host sets it when it opens one.</summary>
    public static RhinoDoc? ActiveDoc { get; set; }

    public static RhinoDoc CreateHeadless(string? file3dmTemplatePath) => new();

    public string? Name { get; set; }
    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    public ObjectTable Objects { get; }
    public LayerTable Layers { get; } = new();
    public MaterialTable Materials { get; } = new();
    public ViewTable Views { get; } = new();

    // ─── Undo ─────────────────────────────────────────────────────────────────
    // One record can be open at a time; closed records are undone last-closed first.

    public uint CurrentUndoRecordSerialNumber => _open?.Serial ?? 0;
    public uint NextUndoRecordSerialNumber => _nextSerial;
    public bool UndoActive { get; private set; }

    /// <summary>Returns 0 while another record is open or an undo runs.</summary>
    public uint BeginUndoRecord(string description)
    {
        if (_open != null || UndoActive) return 0;
        _open = new UndoRecord(_nextSerial++);
        return _open.Serial;
    }

    public bool EndUndoRecord(uint undoRecordSerialNumber)
    {
        if (_open is null || _open.Serial != undoRecordSerialNumber) return false;
        // A record that changed nothing leaves nothing to undo.
        if (_open.Added.Count > 0 || _open.Events.Count > 0) _undoStack.Push(_open);
        _open = null;
        return true;
    }

    public bool AddCustomUndoEvent(string description, EventHandler<CustomUndoEventArgs> undoHandler)
    {
        if (_open is null) return false;
        _open.Events.Add(undoHandler);
        return true;
    }

    /// <summary>Reverts the last closed record: removes the objects it added and calls its custom
    /// events' handlers, newest first.</summary>
    public bool Undo()
    {
        if (_open != null || _undoStack.Count == 0) return false;
        var record = _undoStack.Pop();
        UndoActive = true;
        try
        {
            foreach (var obj in record.Added) Objects.Remove(obj);
            for (var i = record.Events.Count - 1; i >= 0; i--)
                record.Events[i](this, new CustomUndoEventArgs());
        }
        finally { UndoActive = false; }
        return true;
    }

    internal void RecordAdded(RhinoObject obj) => _open?.Added.Add(obj);

    public void Dispose() { }
}

public static class RhinoApp
{
    public static Version Version => typeof(RhinoApp).Assembly.GetName().Version!;

    /// <summary>
    /// Host side: runs main on Rhino's UI thread, which here is the calling thread with a message
    /// loop that serves what is posted to it in order, until main has finished.
    /// </summary>
    public static void RunOnUiThread(Func<Task> main)
    {
        var previous = SynchronizationContext.Current;
        var loop = new UiThreadContext();
        SynchronizationContext.SetSynchronizationContext(loop);
        try
        {
            var task = main();
            task.ContinueWith(_ => loop.Queue.CompleteAdding(), TaskScheduler.Default);
            foreach (var (callback, state) in loop.Queue.GetConsumingEnumerable()) callback(state);
            task.GetAwaiter().GetResult();
        }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    sealed class UiThreadContext : SynchronizationContext
    {
        public BlockingCollection<(SendOrPostCallback, object?)> Queue { get; } = new();

        public override void Post(SendOrPostCallback d, object? state)
        {
            try { Queue.Add((d, state)); }
            catch (InvalidOperationException) { base.Post(d, state); }   // the loop has ended
        }
    }

    /// <summary>The caller is on the UI thread here, so the delegate runs at once.</summary>
    public static void InvokeOnUiThread(Delegate method, params object[] args) => method.DynamicInvoke(args);

    /// <summary>Runs a loaded command by its English name in the active document.</summary>
    public static bool RunScript(string script, bool echo)
    {
        var command = PlugIn.FindCommand(script.Trim().TrimStart('_', '!'));
        var doc = RhinoDoc.ActiveDoc;
        return command != null && doc != null && command.Run(doc, RunMode.Scripted) == Result.Success;
    }

    /// <summary>Asks the loaded plug-in of that name for its scripting object.</summary>
    public static object? GetPlugInObject(string plugin) => PlugIn.Find(plugin)?.GetPlugInObject();
}
