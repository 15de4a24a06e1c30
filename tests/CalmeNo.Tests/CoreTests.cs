/*
 * Exercises the core services against the RhinoCommon types and the backend used by these tests.
 * ToolExecutor, filled by RhinoToolRegistry, runs C# and Python calls in a headless document, each
 * inside its own undo record so that a failure can be undone. GuardedExecution is also checked
 * alone through a fake IExecutionUndo. Further tests cover the document inventory, the host
 * capabilities report (fed by a plug-in compiled at run time with Roslyn), viewport capture,
 * persisted plugin state, the log file and HttpAdapter. RhinoDoc.ActiveDoc and the loaded plug-in
 * list are static, so tests that set them share that state.
 */
using System.Drawing;
using System.Reflection;
using CalmeNo.Core.Capture;
using CalmeNo.Core.Execution;
using CalmeNo.Core.Models;
using CalmeNo.Core.Net;
using CalmeNo.Core.Tools;
using CalmeNo.Grasshopper;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Rhino;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace CalmeNo.Tests;

public class CoreTests
{
    /// <summary>
    /// ActiveDoc is set too because Python scripts reach the document through scriptcontext.doc,
    /// which is bound to ActiveDoc on each run.
    /// </summary>
    static (ToolExecutor executor, RhinoDoc doc) Executor()
    {
        var executor = new ToolExecutor();
        RhinoToolRegistry.RegisterAll(executor);
        var doc = RhinoDoc.ActiveDoc = RhinoDoc.CreateHeadless(null);
        return (executor, doc);
    }

    static ToolStepResult RunCode(ToolExecutor executor, RhinoDoc doc, string code, bool rollback = true)
        => executor.ExecuteOne(doc, TestSetup.Call("execute_rhino_code", new { code }), rollback);

    [Fact]
    public void CSharpScriptRunsInTheDocument()
    {
        var (executor, doc) = Executor();
        // The script names doc and Point3d without declaring them, so the script environment
        // supplies both.
        var step = RunCode(executor, doc, "doc.Objects.AddPoint(new Point3d(1, 2, 3));");
        Assert.True(step.Success, step.Error);
        var box = Assert.Single(doc.Objects).Geometry.GetBoundingBox(true);
        Assert.Equal((1.0, 2.0, 3.0), (box.Min.X, box.Min.Y, box.Min.Z));

        // List<> and LINQ compile against the assemblies the script names and what those reference.
        step = RunCode(executor, doc, "var pts = new List<Point3d> { new Point3d(0, 0, 0) }; return pts.Select(p => doc.Objects.AddPoint(p)).Count();");
        // The Select adds one point per list entry, and Count enumerates it, so the result is 1.
        Assert.Equal("Code executed. Result: 1", step.Message);
    }

    [Fact]
    public void FailedScriptIsRolledBack()
    {
        var (executor, doc) = Executor();
        // The point is added before the throw, so only the rollback can explain the empty document
        // checked below.
        var step = RunCode(executor, doc, "doc.Objects.AddPoint(new Point3d(1, 2, 3)); throw new Exception(\"boom\");");
        Assert.False(step.Success);
        Assert.True(step.DocumentRolledBack);
        Assert.True(step.CanRetry);
        Assert.Contains("boom", step.Error);
        Assert.Empty(doc.Objects);
    }

    [Fact]
    public void GuardedRunRefusesWhatItCannotRollBack()
    {
        var (executor, doc) = Executor();
        // Another record is open: nothing runs.
        var userRecord = doc.BeginUndoRecord("user");
        var step = RunCode(executor, doc, "doc.Objects.AddPoint(new Point3d(1, 2, 3));");
        Assert.StartsWith("Cannot start a protected execution", step.Error);
        Assert.False(step.CanRetry);
        Assert.Empty(doc.Objects);
        // The user record changed nothing, so closing it puts nothing on the undo stack.
        doc.EndUndoRecord(userRecord);

        // The script closed the record itself: undo could revert other work, so no rollback.
        step = RunCode(executor, doc, "doc.Objects.AddPoint(new Point3d(1, 2, 3)); doc.EndUndoRecord(doc.CurrentUndoRecordSerialNumber); throw new Exception(\"boom\");");
        Assert.False(step.DocumentRolledBack);
        Assert.False(step.CanRetry);
        Assert.Contains("could not be safely rolled back", step.Error);
        Assert.Single(doc.Objects);

        // No marker could be added: the record is closed and nothing runs.
        var undo = new MarkerlessUndo();
        var ran = false;
        step = GuardedExecution.Run(undo, () => { ran = true; return ToolStepResult.Ok(); });
        Assert.StartsWith("Cannot protect this execution", step.Error);
        Assert.False(ran);
        Assert.Equal(7u, undo.Ended);
    }

    sealed class MarkerlessUndo : IExecutionUndo
    {
        public uint Ended;
        public uint Begin() => 7;
        public uint CurrentRecord => 7;
        public uint NextRecord => 8;
        public bool AddMarker() => false;
        public bool MarkerWasUndone => false;
        public bool End(uint record) { Ended = record; return true; }
        public bool Undo() => throw new InvalidOperationException();
    }

    [Fact]
    public void ExecutorStopsAtTheFirstFailureAndRecordsEachCall()
    {
        var (executor, doc) = Executor();
        // Tool names match case-sensitively, so this spelling is unknown.
        var unknown = executor.ExecuteOne(doc, TestSetup.Call("Execute_Rhino_Code", new { code = "1" }));
        Assert.Equal("Unknown tool 'Execute_Rhino_Code'.", unknown.Error);

        // The third call has empty code and fails, so execution stops there: three results, the
        // fourth point never added, and the first two points kept.
        var results = executor.ExecuteAll(doc, new[]
        {
            TestSetup.Call("execute_rhino_code", new { code = "doc.Objects.AddPoint(new Point3d(1, 0, 0));" }),
            TestSetup.Call("execute_rhino_code", new { code = "doc.Objects.AddPoint(new Point3d(2, 0, 0));" }),
            TestSetup.Call("execute_rhino_code", new { code = "" }),
            TestSetup.Call("execute_rhino_code", new { code = "doc.Objects.AddPoint(new Point3d(3, 0, 0));" }),
        });
        Assert.Equal(3, results.Count);
        Assert.Equal("execute_rhino_code: 'code' is empty.", results[^1].Error);
        Assert.Equal(2, doc.Objects.Count);
        // Each call has its own undo record: one undo takes back the second point only.
        Assert.True(doc.Undo());
        Assert.Equal(1.0, Assert.Single(doc.Objects).Geometry.GetBoundingBox(true).Min.X);
    }

    [Fact]
    public void PythonScriptRunsAgainstTheActiveDocument()
    {
        var (executor, doc) = Executor();
        // The bare name rs must resolve for this script to succeed, so the Python run starts with
        // rs already bound.
        var step = executor.ExecuteOne(doc, TestSetup.Call("execute_rhino_python",
            new { code = "rs\nscriptcontext.doc.Objects.AddPoint(Rhino.Geometry.Point3d(4, 5, 6))" }), true);
        Assert.True(step.Success, step.Error);
        Assert.Equal(6.0, Assert.Single(doc.Objects).Geometry.GetBoundingBox(true).Max.Z);

        // The point is added and then the undefined name raises. The rollback removes that point
        // and keeps the one from the earlier run.
        step = executor.ExecuteOne(doc, TestSetup.Call("execute_rhino_python",
            new { code = "scriptcontext.doc.Objects.AddPoint(Rhino.Geometry.Point3d(0, 0, 0))\nundefined_name" }), true);
        Assert.StartsWith("Runtime error:", step.Error);
        Assert.True(step.DocumentRolledBack);
        Assert.Single(doc.Objects);
    }

    [Fact]
    public void InventoryCountsAllAndListsUpToTheCap()
    {
        // This document is not made active; the inventory reads only the document passed to it.
        var doc = RhinoDoc.CreateHeadless(null);
        doc.Objects.AddPoint(new Point3d(12.345, 0, -1.26));
        doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(5, 5, 0));
        doc.Objects.AddPoint(new Point3d(1, 1, 1));

        // With a cap of 2, total still counts all three objects, while listed and the objects list
        // cover the first two in the order they were added.
        var inventory = DocumentInventory.Build(doc, 2);
        Assert.Equal(3, inventory["total"]);
        Assert.Equal(2, inventory["listed"]);
        Assert.Equal("Millimeters", inventory["units"]);
        var objects = (List<Dictionary<string, object?>>)inventory["objects"]!;
        Assert.Equal("Point", objects[0]["type"]);
        Assert.Equal("(unnamed)", objects[0]["name"]);
        Assert.Equal("Default", objects[0]["layer"]);
        // Coordinates are rounded to one decimal: 12.345 gives 12.3 and -1.26 gives -1.3.
        Assert.Equal(new[] { 12.3, 0, -1.3 }, (double[])objects[0]["min"]!);
        Assert.Equal(new[] { 5.0, 5, 0 }, (double[])objects[1]["max"]!);
    }

    [Fact]
    public void HostCapabilitiesNameThePlugInsAndTheJewelrySuites()
    {
        TestSetup.LoadPlugIns();
        // From rgRing, RGRING, Bezel and a blank name, the expected list is Bezel, rgRing: the
        // blank is dropped, the case-insensitive repeat is dropped, and the rest is sorted.
        LoadCompiledPlugIn("RhinoGold Studio", "rgRing", "RGRING", "Bezel", " ");

        var caps = HostCapabilities.Build();
        var plugins = (List<Dictionary<string, object?>>)caps["plugins"]!;
        Assert.DoesNotContain(plugins, p => (string)p["name"]! == "Grasshopper");   // ships with Rhino
        // The key is missing altogether for a plug-in that is not a suite, not set to false.
        Assert.DoesNotContain("jewelry_suite", plugins.Single(p => (string)p["name"]! == "CalmeNo.Plugin.UI").Keys);
        var gold = plugins.Single(p => (string)p["name"]! == "RhinoGold Studio");
        Assert.Equal(true, gold["jewelry_suite"]);
        Assert.Equal(new[] { "Bezel", "rgRing" }, (List<string>)gold["commands"]!);
        Assert.Equal(2, gold["command_count"]);
        Assert.Equal(new[] { "RhinoGold Studio" }, (List<string>)caps["jewelry_suites"]!);
        // RhinoApp.Version is the version of the assembly that declares RhinoApp.
        Assert.Equal("8.0.0.0", caps["rhino_version"]);
    }

    /// <summary>Compiles a plug-in assembly of that name with one command per English name and
    /// loads it as Rhino does.</summary>
    static void LoadCompiledPlugIn(string name, params string[] commands)
    {
        // Exactly one PlugIn subclass is emitted because LoadPlugIn picks the plug-in type with
        // Single. Each command becomes a class C0, C1, … that returns its given EnglishName.
        var source = "public class P : Rhino.PlugIns.PlugIn { }\n" + string.Concat(commands.Select((c, i) =>
            $"public class C{i} : Rhino.Commands.Command {{ public override string EnglishName => \"{c}\"; " +
            "protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc d, Rhino.Commands.RunMode m) => Rhino.Commands.Result.Success; }\n"));
        // References are every trusted platform assembly plus the assembly that declares PlugIn.
        // Distinct keeps that assembly from being listed twice if it is already trusted.
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
            .Append(typeof(PlugIn).Assembly.Location).Distinct().Select(p => MetadataReference.CreateFromFile(p));
        // The assembly name becomes the plug-in's Name, which is how "RhinoGold Studio" appears in
        // the capabilities.
        var compilation = CSharpCompilation.Create(name, new[] { CSharpSyntaxTree.ParseText(source) }, references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        using var image = new MemoryStream();
        Assert.True(compilation.Emit(image).Success);
        PlugIn.LoadPlugIn(Assembly.Load(image.ToArray()));
    }

    [Fact]
    public async Task ViewportCaptureIsAPng()
    {
        RhinoDoc.ActiveDoc = RhinoDoc.CreateHeadless(null);
        // CaptureAsync returns the image as base64, which must decode to a 1024 × 1024 bitmap.
        var base64 = await new RhinoViewportCapture().CaptureAsync();
        using var bitmap = new Bitmap(new MemoryStream(Convert.FromBase64String(base64!)));
        Assert.Equal(new Size(1024, 1024), bitmap.Size);
    }

    [Fact]
    public void PluginStateSurvivesAReload()
    {
        var state = new PluginState { AuthToken = "t", AuthUsername = "alice", AutoRefine = true };
        // After this call a fresh Load sees both the job and the auth fields set above.
        state.SaveInterruptedJob("job1", "a ring", 2, new List<int> { 40, 70 });

        var loaded = PluginState.Load();
        Assert.Equal(("t", "alice", true), (loaded.AuthToken, loaded.AuthUsername, loaded.AutoRefine));
        Assert.Equal(("job1", "a ring", 2), (loaded.InterruptedJobId, loaded.InterruptedJobPrompt, loaded.InterruptedJobIteration));
        Assert.Equal(new[] { 40, 70 }, loaded.InterruptedJobPreviousScores);

        // Clearing auth and the interrupted job leaves AutoRefine as it was saved.
        loaded.ClearAuth();
        loaded.ClearInterruptedJob();
        var cleared = PluginState.Load();
        Assert.Null(cleared.AuthToken);
        Assert.Null(cleared.InterruptedJobId);
        Assert.True(cleared.AutoRefine);
    }

    [Fact]
    public void PrismLogAppendsToItsFile()
    {
        Assert.StartsWith(Path.GetTempPath(), PrismLog.LogPath);
        PrismLog.Error("log test", new InvalidOperationException("bad"));
        // An entry holds the level, the message, the exception type and its message.
        Assert.Contains("[ERROR] log test — InvalidOperationException: bad", File.ReadAllText(PrismLog.LogPath));
    }

    [Fact]
    public async Task HttpAdapterCallsTheBackend()
    {
        Backend.Use();
        using var http = new HttpAdapter();
        Assert.True(await http.CheckHealthAsync());
        // /v1/models needs a session token, so before sign-in the adapter returns null and records
        // the status code.
        Assert.Null(await http.GetModelsAsync());
        Assert.Equal("HTTP 401", http.LastError);

        var name = $"u{Guid.NewGuid():N}";
        // An empty email counts as missing, so registration is rejected with 400.
        Assert.Null(await http.RegisterAsync(name, "", "pw"));
        Assert.Equal("HTTP 400", http.LastError);
        Assert.Equal(name, (await http.RegisterAsync(name, $"{name}@example.com", "pw"))!.Username);
        // The same username again is refused with 409, even with a different email.
        Assert.Null(await http.RegisterAsync(name, "other@example.com", "pw"));
        Assert.Equal("HTTP 409", http.LastError);
        // Login accepts the email in place of the username.
        Assert.NotNull(await http.LoginAsync($"{name}@example.com", "pw"));
        Assert.True(http.IsAuthenticated);

        var subscription = await http.GetSubscriptionAsync();
        // The backend reports status 0 with no credits, which reads as inactive.
        Assert.False(subscription!.IsActive);
        Assert.Equal(0, subscription.CreditsBalance);
        Assert.True(Assert.Single((await http.GetModelsAsync())!).IsDefault);

        var job = await http.SubmitPlanJobAsync(new PlanRequest { Prompt = "1" });
        // The first status read marks the job Running, and the next read plans it, so the poll
        // that follows finds it finished.
        Assert.Equal("Running", (await http.GetJobStatusAsync(job!.JobId))!.StatusName);
        var plan = await http.PollUntilDoneAsync(job.JobId);
        // The plan's single call carries the prompt "1" as its code.
        Assert.Equal("1", Assert.Single(plan!.Calls).Params.GetProperty("code").GetString());

        var cancelled = await http.SubmitPlanJobAsync(new PlanRequest { Prompt = "1" });
        // Deleting sets the job to cancelled, and the poll then returns null with "Job cancelled".
        Assert.True(await http.CancelJobAsync(cancelled!.JobId));
        Assert.Null(await http.PollUntilDoneAsync(cancelled.JobId));
        Assert.Equal("Job cancelled", http.LastError);

        // Another user's job is not found.
        using var alice = new HttpAdapter();
        await alice.LoginAsync("alice", "secret");
        // The backend only finds jobs owned by the signed-in user, so alice gets 404 for this one.
        Assert.Null(await alice.GetJobStatusAsync(job.JobId));
        Assert.Equal("HTTP 404", alice.LastError);
        Assert.False(await alice.CancelJobAsync(job.JobId));
        // A status that keeps failing ends the poll with its error.
        Assert.Null(await alice.PollUntilDoneAsync(job.JobId));
        Assert.Equal("HTTP 404", alice.LastError);
    }
}
