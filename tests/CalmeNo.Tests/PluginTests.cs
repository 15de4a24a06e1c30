/*
 * Exercises MainViewModel end to end: signing in and out, loading the model catalog, running
 * prompts and feedback, cancelling, automatic repair and refinement, and Graph mode. Each async
 * test runs on Rhino's UI thread, and most begin from Backend.LoggedIn, which reloads the plug-ins
 * with a fresh headless active document. Backend.Submitted returns the request bodies of the jobs
 * a call created. The tests therefore check what the view model sent, as well as its status text
 * and the objects left in the document.
 */
using System.Text.Json;
using CalmeNo.Core.Models;
using CalmeNo.Core.Net;
using CalmeNo.Plugin.UI;
using CalmeNo.Plugin.UI.ViewModels;
using Rhino;
using Rhino.UI;

namespace CalmeNo.Tests;

/// <summary>The panel's jobs through MainViewModel, as the plug-in joins it, against the stand-in backend.</summary>
public class PluginTests
{
    /// <summary>
    /// Prompts are C# that the backend's plan hands back as the script to run, as the repair test
    /// shows through previousScript, so a prompt decides exactly what lands in the document.
    /// </summary>
    const string AddPoint = "doc.Objects.AddPoint(new Point3d(1, 2, 3));";

    [Fact]
    public void LoadingThePlugInRegistersItsPartsAndTheCommandOpensThePanel()
    {
        // A token saved before loading is read at load time, so loading alone signs the shared
        // HTTP client in.
        new PluginState { AuthToken = "stored" }.Save();
        var plugin = TestSetup.LoadPlugIns();
        Assert.Equal("stored", plugin.State.AuthToken);
        Assert.True(plugin.Http.IsAuthenticated);
        // ExecuteOne runs a single execute_rhino_code call directly in the active document, with
        // no backend involved.
        var step = plugin.Executor.ExecuteOne(RhinoDoc.ActiveDoc!, TestSetup.Call("execute_rhino_code", new { code = AddPoint }));
        Assert.True(step.Success, step.Error);

        // Running the SolraNix command as a script must show the panel.
        Assert.True(RhinoApp.RunScript("SolraNix", true));
        Assert.True(Panels.IsPanelVisible(SolraNixPanel.PanelId));
    }

    [Fact]
    public void LogInAndOut() => RhinoApp.RunOnUiThread(async () =>
    {
        // Use points the plug-in at the local backend before the view model exists; Logout then
        // clears any token left by earlier tests, so login runs from scratch.
        Backend.Use();
        var vm = TestSetup.NewViewModel();
        vm.Logout();
        // With both fields empty, LoginAsync stops at the message asking for them.
        await vm.LoginAsync();
        Assert.Equal("Enter username and password.", vm.StatusText);
        (vm.Username, vm.Password) = ("alice", "wrong");
        await vm.LoginAsync();
        Assert.Equal("Login failed: HTTP 401", vm.StatusText);
        Assert.False(vm.IsAuthenticated);

        // A successful login reloads the catalog and raises ModelsRefreshed; the
        // TaskCompletionSource lets the test await that with a ten-second limit.
        var refreshed = new TaskCompletionSource();
        vm.ModelsRefreshed += () => refreshed.TrySetResult();
        vm.Password = "secret";
        await vm.LoginAsync();
        Assert.Equal("Logged in as alice.", vm.StatusText);
        // The login is persisted in PluginState and handed to the plug-in's shared HTTP client.
        var state = PluginState.Load();
        Assert.Equal("alice", state.AuthUsername);
        Assert.NotNull(state.AuthToken);
        Assert.True(SolraNixPlugin.Instance.Http.IsAuthenticated);
        await refreshed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("echo", Assert.Single(vm.AvailableModels).Id);

        // Logout clears both the client and the stored token, after which a run is refused.
        vm.Logout();
        Assert.False(SolraNixPlugin.Instance.Http.IsAuthenticated);
        Assert.Null(PluginState.Load().AuthToken);
        await vm.RunPromptAsync();
        Assert.Equal("Login required before running.", vm.StatusText);
    });

    [Fact]
    public void ModelCatalogReplacesTheBuiltInList() => RhinoApp.RunOnUiThread(async () =>
    {
        // LoggedIn stores a token, so the view model created next starts signed in from it.
        await Backend.LoggedIn();
        var vm = TestSetup.NewViewModel();             // the stored token signs the reloaded plug-in in
        Assert.Equal(5, vm.AvailableModels.Count);   // the built-in list until the backend's arrives
        // Picking the third built-in model shows that a choice absent from the backend's catalog
        // is dropped.
        vm.SelectedModel = vm.AvailableModels[2];
        await vm.LoadModelsAsync();
        Assert.Equal("echo", Assert.Single(vm.AvailableModels).Id);
        Assert.Equal("echo", vm.ModelKey);           // the old choice is gone: the default is taken
    });

    [Fact]
    public void RunPromptRunsThePlanInTheActiveDocument() => RhinoApp.RunOnUiThread(async () =>
    {
        var vm = await Backend.LoggedIn();
        await vm.LoadModelsAsync();
        vm.Domain = SolraNixDomain.Jewelry;
        vm.Prompt = AddPoint;
        // Assert.Single over Submitted checks that exactly one job was sent and returns its
        // request body.
        var request = Assert.Single(await Backend.Submitted(vm.RunPromptAsync));

        Assert.Equal("✅ Result ready — apply feedback below to edit", vm.StatusText);
        Assert.True(vm.AwaitingUserReview);
        Assert.Equal("Point", ObjectTypeOf(RhinoDoc.ActiveDoc!));
        // The context holds the domain in lower case, the chosen model, and an inventory taken
        // before the run, which is why both counts are zero.
        var context = request.GetProperty("context");
        Assert.Equal("jewelry", context.GetProperty("domain").GetString());
        Assert.Equal("echo", context.GetProperty("model").GetString());
        Assert.Equal(0, context.GetProperty("object_count").GetInt32());
        Assert.Equal(0, context.GetProperty("doc_inventory").GetProperty("total").GetInt32());
        Assert.True(context.GetProperty("host_capabilities").TryGetProperty("plugins", out _));
        // The first pass sends no viewport image.
        Assert.False(request.TryGetProperty("viewportImageBase64", out _));
        // A finished job leaves no interrupted job id in the saved state.
        Assert.Null(PluginState.Load().InterruptedJobId);
    });

    static string ObjectTypeOf(RhinoDoc doc) => Assert.Single(doc.Objects).ObjectType.ToString();

    [Fact]
    public void ReferenceImagesAreSentAndAnUnreadableOneStopsTheRun() => RhinoApp.RunOnUiThread(async () =>
    {
        var vm = await Backend.LoggedIn();
        var folder = Directory.CreateTempSubdirectory("calmeno-refs").FullName;
        // Seven files are listed, but the request carries only six; the single
        // referenceImageBase64 field holds the first file's three bytes in base64.
        var paths = Enumerable.Range(0, 7).Select(i => Path.Combine(folder, $"{i}.png")).ToList();
        paths.ForEach(p => File.WriteAllBytes(p, new byte[] { 1, 2, 3 }));
        vm.ReferenceImagePaths = string.Join("; ", paths);
        vm.Prompt = AddPoint;
        var request = Assert.Single(await Backend.Submitted(vm.RunPromptAsync));
        Assert.Equal(6, request.GetProperty("referenceImagesBase64").GetArrayLength());
        Assert.Equal("AQID", request.GetProperty("referenceImageBase64").GetString());

        // An empty file counts as unreadable, so the run stops with no job submitted; a missing
        // path stops it the same way.
        File.WriteAllBytes(paths[1], Array.Empty<byte>());
        Assert.Empty(await Backend.Submitted(vm.RunPromptAsync));
        Assert.StartsWith($"Reference image could not be loaded: {paths[1]}.", vm.StatusText);
        vm.ReferenceImagePaths = Path.Combine(folder, "missing.png");
        Assert.Empty(await Backend.Submitted(vm.RunPromptAsync));
        Assert.Contains("No generation was submitted.", vm.StatusText);
    });

    [Fact]
    public void AFailingScriptIsRepairedUpToFiveTimes() => RhinoApp.RunOnUiThread(async () =>
    {
        var vm = await Backend.LoggedIn();
        // The script adds a point and then throws, so every attempt fails after changing the
        // document.
        vm.Prompt = "doc.Objects.AddPoint(new Point3d(1, 2, 3)); throw new Exception(\"boom\");";
        var requests = await Backend.Submitted(vm.RunPromptAsync);

        // Six requests means the first run plus five repairs; rollback removes even the point.
        Assert.Equal(6, requests.Count);
        Assert.StartsWith("❌ Execution failed after 5 fix attempt(s): Runtime error: Exception: boom", vm.StatusText);
        Assert.Empty(RhinoDoc.ActiveDoc!.Objects);
        // The last repair carries the failing script, a hint with the error text, the id of the
        // job it retries and the rollback flag; the first request has no retry id.
        var repair = requests[^1];
        Assert.Equal(vm.Prompt, repair.GetProperty("previousScript").GetString());
        Assert.Contains("boom", repair.GetProperty("feedbackHint").GetString());
        Assert.True(repair.TryGetProperty("retryOfJobId", out _));
        Assert.True(repair.GetProperty("context").GetProperty("failed_execution_rolled_back").GetBoolean());
        Assert.False(requests[0].TryGetProperty("retryOfJobId", out _));
    });

    [Fact]
    public void AutoRefineRunsTwoMorePassesWithTheViewport() => RhinoApp.RunOnUiThread(async () =>
    {
        var vm = await Backend.LoggedIn();
        // AutoRefine is saved to PluginState as soon as it is set, so it is switched back off
        // after the run.
        vm.AutoRefine = true;
        Assert.True(PluginState.Load().AutoRefine);
        vm.Prompt = AddPoint;
        var requests = await Backend.Submitted(vm.RunPromptAsync);
        vm.AutoRefine = false;

        // Passes 0, 1 and 2: the two refinement passes each send a viewport image, and each pass
        // adds a point, giving three objects.
        Assert.Equal(new[] { 0, 1, 2 }, requests.Select(r => r.GetProperty("iterationNumber").GetInt32()));
        Assert.Equal(new[] { false, true, true }, requests.Select(r => r.TryGetProperty("viewportImageBase64", out _)));
        Assert.Equal("✅ Refinement complete — review below", vm.StatusText);
        Assert.Equal(3, RhinoDoc.ActiveDoc!.Objects.Count);
    });

    [Fact]
    public void FeedbackRunsAtIterationFive() => RhinoApp.RunOnUiThread(async () =>
    {
        var vm = await Backend.LoggedIn();
        // Without feedback text, nothing is submitted.
        await vm.ApplyFeedbackAsync();
        Assert.Equal("Enter feedback first.", vm.StatusText);

        // The feedback is code too; it goes out as feedbackHint at iteration 5 and leaves a single
        // curve in the new document.
        vm.UserFeedback = "doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(1, 0, 0));";
        var request = Assert.Single(await Backend.Submitted(vm.ApplyFeedbackAsync));
        Assert.Equal(5, request.GetProperty("iterationNumber").GetInt32());
        Assert.StartsWith("doc.Objects.AddLine", request.GetProperty("feedbackHint").GetString());
        Assert.Equal("Curve", ObjectTypeOf(RhinoDoc.ActiveDoc!));
        // The feedback box is cleared after a successful apply.
        Assert.Equal("", vm.UserFeedback);
    });

    [Fact]
    public void CancelStopsTheServerJob() => RhinoApp.RunOnUiThread(async () =>
    {
        var vm = await Backend.LoggedIn();
        vm.Prompt = AddPoint;
        // The test waits until the run has created its job, so the cancel reaches a real server
        // job.
        var before = Backend.Store.Jobs.Count;
        var run = vm.RunPromptAsync();
        while (Backend.Store.Jobs.Count == before) await Task.Delay(20);
        vm.CancelJob();
        await run;

        Assert.Equal("Cancelled.", vm.StatusText);
        Assert.Null(SolraNixPlugin.Instance.State.InterruptedJobId);
        Assert.Empty(RhinoDoc.ActiveDoc!.Objects);
        // The newest job is the cancelled one; it reaches status 4 some time later, so the test
        // polls up to 100 times at 20 ms, about two seconds.
        var job = Backend.Store.Jobs.Values.MaxBy(j => j.Created)!;
        for (var i = 0; i < 100 && job.Status != 4; i++) await Task.Delay(20);
        Assert.Equal(4, job.Status);
    });

    [Fact]
    public void GraphModeOpensTheGraphInGrasshopper() => RhinoApp.RunOnUiThread(async () =>
    {
        var vm = await Backend.LoggedIn();
        // In Graph mode the prompt is sent as graph JSON with host "grasshopper", and the result
        // opens in Grasshopper rather than changing the Rhino document.
        vm.OutputMode = SolraNixOutputMode.Graph;
        vm.Prompt = GrasshopperTests.CircleGraph;
        var request = Assert.Single(await Backend.Submitted(vm.RunPromptAsync));

        Assert.Equal("Graph: 2 nodes / 1 wires opened in Grasshopper.", vm.StatusText);
        Assert.Equal("grasshopper", request.GetProperty("context").GetProperty("host").GetString());
        Assert.Empty(RhinoDoc.ActiveDoc!.Objects);
    });

    [Fact]
    public void RunErrorsAreNamedInTheStatus() => RhinoApp.RunOnUiThread(async () =>
    {
        var vm = await Backend.LoggedIn();
        vm.OutputMode = SolraNixOutputMode.Graph;
        // Each step yields its own status: a prompt that is not JSON, JSON without nodes, a plan
        // lacking emit_gh_graph, a failed plan, and a rejected token.
        vm.Prompt = "a ring";
        await vm.RunPromptAsync();
        Assert.Equal("❌ Job failed: Graph mode needs a gh-graph/1 JSON object as the prompt.", vm.StatusText);

        vm.Prompt = "{}";
        await vm.RunPromptAsync();
        Assert.Equal("❌ Graph mode: invalid graph — The graph has no nodes.", vm.StatusText);

        // Answer sets the next job's result directly, so the view model receives exactly this
        // plan.
        await Backend.Answer(vm.RunPromptAsync, new { success = true, calls = new[] { new { tool = "execute_rhino_code" } } });
        Assert.Equal("❌ Graph mode: backend returned no 'emit_gh_graph' call (got: execute_rhino_code).", vm.StatusText);

        await Backend.Answer(vm.RunPromptAsync, new { success = false, error = "no idea" });
        Assert.Equal("❌ Plan failed: no idea", vm.StatusText);

        // An unknown token makes the submit fail with the backend's 401 message.
        SolraNixPlugin.Instance.Http.SetToken("expired");
        await vm.RunPromptAsync();
        Assert.Equal("❌ Submit failed: HTTP 401: Sign in first.", vm.StatusText);
    });
}
