/*
 * Turns a text prompt, plus an optional reference image, into either geometry or a wired
 * Grasshopper definition by sending a job to a remote backend. SolveInstance reads the inputs and
 * stops early when Run is off, no token is stored, or the prompt is blank. Otherwise it hands off
 * to SolveGeometry or SolveGraph. Both use BuildRequest and SubmitAndPoll, which blocks on the
 * asynchronous HTTP calls. The fields _cachedGeometry and _cachedStatus hold the last result,
 * which is sent out again while Run is false. In graph mode a scheduled callback builds the canvas
 * nodes after SolveInstance returns, and it also writes to _cachedStatus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using CalmeNo.Core;
using CalmeNo.Core.Execution;
using CalmeNo.Core.Models;
using CalmeNo.Core.Net;
using CalmeNo.Core.Tools;
using CalmeNo.Grasshopper.Graph;
using Rhino;
using Rhino.Geometry;

namespace CalmeNo.Grasshopper;

/// <summary>
/// Primary Grasshopper component: takes a natural-language prompt and
/// optional reference image, calls the SolraNix backend, and outputs
/// the produced Rhino geometry.
/// </summary>
public class SolraNixComponent : GH_Component
{
    /// <summary>
    /// The stored token is passed to this adapter only in the constructor; SolveInstance checks
    /// _state.AuthToken but never passes it to the adapter again.
    /// </summary>
    private readonly HttpAdapter _httpAdapter;
    private readonly PluginState _state = PluginState.Load();
    /// <summary>
    /// Starts empty; the constructor registers the Rhino tools on it, and SolveGeometry's
    /// ExecuteAll relies on that having happened.
    /// </summary>
    private readonly ToolExecutor _executor = new ToolExecutor();
    // Cached outputs for toggle-off review mode.
    private List<GeometryBase> _cachedGeometry = new();
    /// <summary>
    /// This is what the Status output shows when Run is false before any run has finished.
    /// </summary>
    private string _cachedStatus = "Idle";

    public SolraNixComponent()
        : base(
            name:        "SolraNix",
            nickname:    "SolraNix",
            description: "Generate Rhino geometry from a natural-language prompt via the SolraNix backend.",
            category:    "SolraNix",
            subCategory: "Generate"
        )
    {
        _httpAdapter = new HttpAdapter();
        if (!string.IsNullOrEmpty(_state.AuthToken))
        {
            _httpAdapter.SetToken(_state.AuthToken);
        }
        // Registration must happen before any ExecuteAll call; doing it here covers every later
        // solve of this instance.
        RhinoToolRegistry.RegisterAll(_executor);
        PrismLog.Info($"SolraNix component constructed — backend='https://api.vendor.example'; loggedIn={!string.IsNullOrEmpty(_state.AuthToken)}");
    }

    /// <summary>
    /// A fixed GUID lets saved definitions find this component again; a new value would leave
    /// placed copies unresolved.
    /// </summary>
    public override Guid ComponentGuid =>
        new("8C5F8A50-0002-4F9D-9B17-3F5A21C4FA02");

    protected override Bitmap Icon => SolraNixIcons.Mark;

    /// <summary>
    /// The registration order sets indices 0 to 4, which SolveInstance reads by number, so
    /// reordering these calls changes which value each GetData receives.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter(
            "Prompt", "P",
            "Natural-language description of geometry to create.",
            GH_ParamAccess.item,
            "");
        // Optional reference image path. Empty string = text-only generation.
        pManager.AddTextParameter(
            "Reference Image", "R",
            "Optional path to a reference image. When set, SolraNix "
            + "uses 3D-from-image generation (more accurate, ~$0.10-0.30 "
            + "per job). Leave blank for text-only.",
            GH_ParamAccess.item,
            "");
        // Indexes by registration order, so this marks the Reference Image input as optional.
        pManager[1].Optional = true;
        pManager.AddBooleanParameter(
            "Run", "Run",
            "Set true to fire one generation request. Toggle off to keep using the cached output.",
            GH_ParamAccess.item,
            false);
        pManager.AddBooleanParameter(
            "As Graph", "Graph",
            "Graph mode (request {\"host\":\"grasshopper\",\"rhino_mode\":\"graph\"}): bake geometry (default) vs. receive an editable, wired Grasshopper definition.",
            GH_ParamAccess.item,
            false);
        pManager[3].Optional = true;
        pManager.AddTextParameter(
            "GHX Path", "GHX",
            "GH-Graph mode: optional — also save the generated definition to this .ghx file.",
            GH_ParamAccess.item,
            "");
        pManager[4].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGeometryParameter(
            "Geometry", "G",
            "Generated geometry (geometry mode; empty in graph mode).",
            GH_ParamAccess.list);
        pManager.AddTextParameter(
            "Status", "S",
            "Current status / score / error message.",
            GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        string prompt = "";
        string refPathIn = "";
        bool run = false;
        // When GetData reports no data, each value is reset to its empty default, so later checks
        // see "" or false and never a stale value.
        if (!DA.GetData(0, ref prompt)) prompt = "";
        if (!DA.GetData(1, ref refPathIn)) refPathIn = "";
        if (!DA.GetData(2, ref run)) run = false;
        bool asGraph = false; string ghxPathIn = "";
        // These return values are ignored, so the initial false and "" act as the fallbacks for
        // these two optional inputs.
        DA.GetData(3, ref asGraph); DA.GetData(4, ref ghxPathIn);

        // Grasshopper solves again whenever any input changes; with Run off no request is sent,
        // and the last cached geometry and status are shown again.
        if (!run)
        {
            // Toggle off: re-emit cached output.
            DA.SetDataList(0, _cachedGeometry);
            DA.SetData(1, _cachedStatus);
            return;
        }

        // Only the Status output is set on this path, and _cachedGeometry keeps the previous run's
        // result.
        if (string.IsNullOrEmpty(_state.AuthToken))
        {
            _cachedStatus = "Error: not logged in. Open Rhino → run `SolraNix` → log in, then try again.";
            DA.SetData(1, _cachedStatus);
            return;
        }
        if (string.IsNullOrWhiteSpace(prompt))
        {
            _cachedStatus = "Error: prompt is empty.";
            DA.SetData(1, _cachedStatus);
            return;
        }

        // Message is the small label drawn under the component on the canvas.
        Message = "Running…";
        PrismLog.Info($"Run fired — mode={(asGraph ? "graph" : "geometry")}, " +
                      $"prompt='{PrismLog.Short(prompt)}', logFile={PrismLog.LogPath}");

        if (asGraph)
        {
            // Structured gh-graph/1 → emit_gh_graph → live wired components on the canvas.
            SolveGraph(DA, prompt, refPathIn, ghxPathIn);
            return;
        }

        SolveGeometry(DA, prompt, refPathIn);
    }

    /// <summary>
    /// Geometry mode: run the returned tool calls in a headless RhinoDoc, then read back the
    /// created geometry and emit it on the component output.
    /// </summary>
    private void SolveGeometry(IGH_DataAccess DA, string prompt, string? refPath)
    {
        try
        {
            // The mode passed here becomes the context value that picks script output over the
            // graph definition.
            var request = BuildRequest(prompt, refPath, RhinoOutputMode.Script);
            var plan = SubmitAndPoll(request, out var error);
            // The error text is chosen in this order: the plan's own Error, then the submit or
            // poll error, then "unknown".
            if (plan is null || !plan.Success)
            {
                _cachedStatus = "Job failed: " + (plan?.Error ?? error ?? "unknown");
                DA.SetData(1, _cachedStatus);
                Message = "Error";
                return;
            }

            // The tool calls run in a separate headless document, so the user's open document is
            // left untouched; it is disposed when the block ends.
            using (var doc = RhinoDoc.CreateHeadless(null))
            {
                _executor.ExecuteAll(doc, plan.Calls);
                var geoms = new List<GeometryBase>();
                foreach (var obj in doc.Objects)
                {
                    var g = obj.Geometry;
                    if (g is null) continue;
                    // Each geometry is copied before the document is disposed; if Duplicate
                    // returns null, the original object is kept instead.
                    geoms.Add(g.Duplicate() ?? g);
                }
                _cachedGeometry = geoms;
                // For example, a QualityScore of 87 gives "Done (score: 87/100)"; a null score
                // gives plain "Done".
                _cachedStatus = plan.QualityScore is int score
                    ? $"Done (score: {score}/100)"
                    : "Done";
                Message = "Done";
            }
            DA.SetDataList(0, _cachedGeometry);
            DA.SetData(1, _cachedStatus);
        }
        catch (Exception ex)
        {
            _cachedStatus = "Error: " + ex.GetType().Name + ": " + ex.Message;
            PrismLog.Error("SolveInstance threw", ex);
            DA.SetData(1, _cachedStatus);
            Message = "Error";
        }
    }

    /// <summary>
    /// Graph mode: request the structured <c>gh-graph/1</c> graph from the backend (the same job
    /// pipeline as geometry mode) and, via a scheduled solution, place it onto the live
    /// Grasshopper canvas as real wired components with <see cref="GraphBuilder"/>. Optionally
    /// also saves the definition to a <c>.ghx</c> file.
    /// </summary>
    private void SolveGraph(IGH_DataAccess DA, string prompt, string? refPath, string? ghxPath)
    {
        try
        {
            var request = BuildRequest(prompt, refPath, RhinoOutputMode.Graph);
            var plan = SubmitAndPoll(request, out var error);
            if (plan is null || !plan.Success)
            {
                _cachedStatus = "Job failed: " + (plan?.Error ?? error ?? "unknown");
                DA.SetData(1, _cachedStatus);
                Message = "Error";
                return;
            }

            // Expect the emit_gh_graph call carrying the gh-graph/1 definition.
            var call = plan.Calls.FirstOrDefault(
                c => string.Equals(c.Tool, RhinoTools.EmitGhGraph,
                                   StringComparison.Ordinal));
            // Only the first emit_gh_graph call, matched exactly and case-sensitively, is used;
            // any other calls are ignored.
            if (call is null)
            {
                // For example, calls to two other tools are listed as "got: toolA, toolB"; an
                // empty call list shows "none".
                var got = plan.Calls.Count == 0 ? "none" : string.Join(", ", plan.Calls.Select(c => c.Tool));
                _cachedStatus = $"Graph mode: backend returned no 'emit_gh_graph' " +
                                $"call (got: {got}).";
                DA.SetData(1, _cachedStatus);
                Message = "Error";
                return;
            }

            var parse = GraphSpecParser.Parse(call);
            if (!parse.Ok || parse.Spec is null)
            {
                _cachedStatus = "Graph mode: invalid graph — " + parse.ErrorSummary;
                DA.SetData(1, _cachedStatus);
                Message = "Error";
                return;
            }
            var spec = parse.Spec;
            // This is empty when there is no score, otherwise for example ", score 87/100", and it
            // is appended to later status text.
            var score = plan.QualityScore is int sc ? $", score {sc}/100" : "";
            PrismLog.Info($"graph: parsed OK — {spec.Nodes.Count} nodes, {spec.Edges.Count} edges; scheduling injection");

            // Inject the definition as real wired components on the live canvas, inside a
            // scheduled solution callback.
            var gh = OnPingDocument();
            // Returns the Grasshopper document that holds this component; null means there is no
            // canvas to add nodes to.
            if (gh is null)
            {
                _cachedStatus = "Graph mode: no active Grasshopper canvas to inject into.";
                DA.SetData(1, _cachedStatus);
                Message = "Error";
                return;
            }
            var pivot = Attributes?.Pivot ?? PointF.Empty;
            // The generated graph starts 250 units right of this component; for example, a pivot
            // of (100,40) gives an origin of (350,40).
            var origin = new PointF(pivot.X + 250f, pivot.Y);
            // The document is changed inside a scheduled callback 5 ms later rather than during
            // this solve. The callback runs after the status "Graph: generating…" below has been
            // emitted.
            gh.ScheduleSolution(5, doc =>
            {
                PrismLog.Info("graph: injection callback running");
                // Uses the document passed to the callback, which is the live canvas, with the
                // offset origin computed above.
                var res = GraphBuilder.Populate(doc, spec, origin);
                PrismLog.Info($"graph: injection done — ok={res.Ok}, {res.NodesPlaced} nodes, {res.WiresMade} wires; {PrismLog.Short(res.Summary)}");
                // Optional: also save the same definition to a .ghx (build a throwaway doc).
                var ghxNote = "";
                // The .ghx is written only after the canvas build succeeded. The graph is built
                // again into a separate empty document at the default origin, so the file holds
                // just the generated graph.
                if (res.Ok && !string.IsNullOrWhiteSpace(ghxPath))
                {
                    try
                    {
                        using var throwaway = new GH_Document();
                        GraphBuilder.Populate(throwaway, spec);
                        ghxNote = GraphBuilder.WriteGhx(throwaway, ghxPath, out var ghErr)
                            ? " · saved " + Path.GetFileName(ghxPath)
                            : " · .ghx save failed: " + ghErr;
                    }
                    catch (Exception saveEx)
                    {
                        // A failed save is added to the status text instead of failing a graph
                        // that was built.
                        ghxNote = " · .ghx error: " + saveEx.Message;
                    }
                }
                // This overwrites the "generating…" text set earlier in this solve.
                _cachedStatus = res.Ok
                    ? $"Graph: {res.NodesPlaced} nodes, {res.WiresMade} wires{score}{ghxNote}"
                    : "Graph build failed: " + res.Summary;
                Message = res.Ok ? "Graph" : "Error";
            });
            // Graph mode clears the cached geometry, so turning Run off afterwards outputs an
            // empty list.
            _cachedGeometry = new List<GeometryBase>();
            _cachedStatus = "Graph: generating…" + score;
            DA.SetDataList(0, _cachedGeometry);
            DA.SetData(1, _cachedStatus);
            Message = "Graph";
        }
        catch (Exception ex)
        {
            _cachedStatus = "Error: " + ex.GetType().Name + ": " + ex.Message;
            PrismLog.Error("SolveInstance threw", ex);
            DA.SetData(1, _cachedStatus);
            Message = "Error";
        }
    }

    private PlanRequest BuildRequest(string prompt, string? refPath, string rhinoMode)
    {
        string? referenceB64 = null;
        // A blank path, a missing file or a read failure all leave referenceB64 null, and the
        // request is then text-only.
        if (!string.IsNullOrWhiteSpace(refPath) && File.Exists(refPath))
        {
            // Read + base64 ourselves so the plugin's request body is self-
            // contained — no dependency on the backend's filesystem-walk.
            try
            {
                var bytes = File.ReadAllBytes(refPath);
                referenceB64 = Convert.ToBase64String(bytes);
            }
            catch
            {
                // Bad file path or unreadable file → fall back to text-only.
            }
        }
        // UserId falls back to an empty string when no username is stored.
        return new PlanRequest
        {
            Prompt = prompt,
            UserId = _state.AuthUsername ?? "",
            // Request the Grasshopper variant explicitly and pin the host via the Context
            // dict; "rhino_mode" selects script output or the gh-graph/1 definition.
            Target = 2,
            Context = new Dictionary<string, object?>
            {
                ["rhino_lang"] = Config.RhinoLang,
                ["host"] = "grasshopper",
                [RhinoOutputMode.ContextKey] = rhinoMode,
            },
            ReferenceImageBase64 = referenceB64,
            IterationNumber = 0,
        };
    }

    /// <summary>
    /// Returns null with error set when the submit fails. When polling returns null, error takes
    /// the adapter's LastError. A plan that is non-null but unsuccessful is returned unchanged,
    /// with error left null.
    /// </summary>
    private PlanResult? SubmitAndPoll(PlanRequest request, out string? error)
    {
        error = null;
        PrismLog.Info("SubmitAndPoll: submitting job…");
        // Run the async calls on the thread pool and block for their results, so the
        // continuations don't need the UI thread.
        var submitResp = Task.Run(async () =>
            await _httpAdapter.SubmitPlanJobAsync(request)).GetAwaiter().GetResult();
        // A null response means the submit failed; no polling is tried.
        if (submitResp is null)
        {
            error = "Submit failed: " + (_httpAdapter.LastError ?? "unknown");
            PrismLog.Warn("SubmitAndPoll: submit FAILED — " + error);
            return null;
        }
        PrismLog.Info("SubmitAndPoll: submitted jobId=" + submitResp.JobId + "; polling…");
        var plan = Task.Run(async () =>
            await _httpAdapter.PollUntilDoneAsync(submitResp.JobId)
        ).GetAwaiter().GetResult();
        // The error is recorded only for a null plan; a failed plan carries its own Error, which
        // the callers read first.
        if (plan is null) error = _httpAdapter.LastError;
        PrismLog.Info($"SubmitAndPoll: poll returned — success={plan?.Success}, " +
                      $"calls={plan?.Calls?.Count ?? 0}, err={plan?.Error ?? _httpAdapter.LastError ?? "none"}");
        return plan;
    }
}
