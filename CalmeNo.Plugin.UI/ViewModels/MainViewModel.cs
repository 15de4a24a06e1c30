using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CalmeNo.Core;
using CalmeNo.Core.Capture;
using CalmeNo.Core.Execution;
using CalmeNo.Core.Models;
using CalmeNo.Core.Net;
using CalmeNo.Grasshopper;
using Rhino;

namespace CalmeNo.Plugin.UI.ViewModels;

public class MainViewModel : INotifyPropertyChanged
{
    private readonly PluginState _state;
    private readonly HttpAdapter _http;
    private readonly ToolExecutor _executor;
    private readonly RhinoViewportCapture _capture = new();
    private CancellationTokenSource? _cts;

    // Number of automatic refinement passes before the user is asked to review.
    private const int MaxAutoIterations = 2;

    // Max same-session auto-repair attempts when a generated script fails to
    // compile or run. The failure is sent back and the request resubmitted for
    // the same iteration, not as a refinement.
    private const int ErrorRetryBudget = 5;

    public static MainViewModel? Current { get; private set; }

    // Max user-supplied reference images per generation.
    private const int MaxReferenceImages = 6;

    public MainViewModel(PluginState state, HttpAdapter http, ToolExecutor executor)
    {
        _state = state;
        _http = http;
        _executor = executor;
        _autoRefine = state.AutoRefine;
        _username = state.AuthUsername ?? "";
        // Current always refers to the most recently constructed instance.
        Current = this;
    }

    private string _prompt = "";
    public string Prompt
    {
        get => _prompt;
        set => SetField(ref _prompt, value);
    }

    private SolraNixOutputMode _outputMode;
    public SolraNixOutputMode OutputMode
    {
        get => _outputMode;
        set => SetField(ref _outputMode, value);
    }

    public bool IsGraphMode => _outputMode == SolraNixOutputMode.Graph;

    private SolraNixDomain _domain;
    public SolraNixDomain Domain
    {
        get => _domain;
        set => SetField(ref _domain, value);
    }

    public string DomainKey => _domain.ToString().ToLowerInvariant();

    // Model list. Fetched from the backend on load; falls back to a built-in
    // default set if the fetch fails.
    private List<ModelInfo> _models = DefaultModels();
    public IReadOnlyList<ModelInfo> AvailableModels => _models;

    private ModelInfo? _selectedModel;
    public ModelInfo SelectedModel
    {
        // Lazily picks the default model, else the first one. Returns null if the list is empty,
        // despite the non-nullable type.
        get => _selectedModel ??= _models.FirstOrDefault(m => m.IsDefault) ?? _models.FirstOrDefault();
        set => SetField(ref _selectedModel, value);
    }

    public string ModelKey => SelectedModel?.Id ?? "auto";

    public event Action? ModelsRefreshed;

    public async Task LoadModelsAsync()
    {
        var fetched = await _http.GetModelsAsync();
        // A null or empty fetch leaves the current list and selection untouched, and
        // ModelsRefreshed is not raised.
        if (fetched is { Count: > 0 })
        {
            _models = fetched;
            var currentId = _selectedModel?.Id;
            // Keeps the user's choice across a refresh when its Id still exists. Otherwise falls
            // back to the default, then the first model.
            _selectedModel = _models.FirstOrDefault(m => m.Id == currentId)
                             ?? _models.FirstOrDefault(m => m.IsDefault)
                             ?? _models.FirstOrDefault();
            ModelsRefreshed?.Invoke();
        }
    }

    private static List<ModelInfo> DefaultModels() => new()
    {
        new ModelInfo
        {
            Id = "auto", DisplayName = "Auto", Provider = "gemini", Tier = "auto",
            Description = "Smart selection — SolraNix picks the best model for each task: fast for simple prompts, stronger for complex work.",
            IsDefault = true,
        },
        new ModelInfo
        {
            Id = "gemini-2.5-flash", DisplayName = "Gemini 2.5 Flash", Provider = "gemini", Tier = "fast",
            Description = "Fast and efficient. Great for everyday modeling and quick iterations.",
        },
        new ModelInfo
        {
            Id = "gemini-2.5-pro", DisplayName = "Gemini 2.5 Pro", Provider = "gemini", Tier = "quality",
            Description = "Google's most capable model. Best for complex, highly-detailed models.",
        },
        new ModelInfo
        {
            Id = "claude-sonnet-5", DisplayName = "Claude Sonnet 5", Provider = "anthropic", Tier = "balanced",
            Description = "Anthropic Claude Sonnet. A strong, reliable all-rounder (paid plans).",
        },
        new ModelInfo
        {
            Id = "claude-opus-4-8", DisplayName = "Claude Opus 4.8", Provider = "anthropic", Tier = "premium",
            Description = "Anthropic Claude Opus. Top-tier reasoning for the most demanding models (paid plans).",
        },
    };

    private string _statusText = "Idle";
    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value);
    }

    private bool _isRunning;
    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            // CanRun is derived from IsRunning, so the view must be told it changed too.
            if (SetField(ref _isRunning, value))
                OnPropertyChanged(nameof(CanRun));
        }
    }

    // Persist the toggle so refinement depth survives Rhino restarts.
    private bool _autoRefine;
    public bool AutoRefine
    {
        get => _autoRefine;
        set
        {
            // Saves only on a real change, so re-setting the same value does not write state.
            if (SetField(ref _autoRefine, value))
            {
                _state.AutoRefine = value;
                _state.Save();
            }
        }
    }

    // Fixed: users never pick a backend.
    public string BackendUrl => "https://api.modelhost.example";

    // ----- Auth -----
    private string _username;
    public string Username { get => _username; set => SetField(ref _username, value); }

    public bool IsAuthenticated => !string.IsNullOrEmpty(_state.AuthToken);

    public bool CanRun => !IsRunning && IsAuthenticated;

    // Optional user reference images: a semicolon-separated list of local file
    // paths. Up to MaxReferenceImages are sent.
    private string? _referenceImagePaths;
    public string? ReferenceImagePaths { get => _referenceImagePaths; set => SetField(ref _referenceImagePaths, value); }

    /// <summary>
    /// Example: "a.png; ;b.png;" yields ["a.png", "b.png"]. Paths beyond MaxReferenceImages are
    /// dropped without notice.
    /// </summary>
    private IReadOnlyList<string> ParseReferenceImagePaths() =>
        (_referenceImagePaths ?? "")
            .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .Take(MaxReferenceImages)
            .ToList();

    // Set when a run finishes and the user has to review the result before
    // applying feedback.
    private bool _awaitingUserReview;
    public bool AwaitingUserReview { get => _awaitingUserReview; set => SetField(ref _awaitingUserReview, value); }

    private string? _currentJobId;

    // Manual entry point: cancel any in-flight server-side job and tear down the
    // local pipeline. Used when the panel gets stuck or the user wants a clean slate.
    public void CancelJob()
    {
        // Read once so the fire-and-forget cancel uses the id as it was at click time.
        var job = _currentJobId;
        if (!string.IsNullOrWhiteSpace(job))
        {
            // Fire-and-forget the server cancel — local cancel must not block on the network.
            _ = SafeCancelServerJobAsync(job);
        }
        // Local cancel proceeds without waiting on the server call above.
        _cts?.Cancel();
        StatusText = "Cancelling…";
    }

    private async Task SafeCancelServerJobAsync(string jobId)
    {
        try { await _http.CancelJobAsync(jobId, CancellationToken.None); }
        catch { /* server cancel is best-effort */ }
    }

    // ----- Run -----
    public async Task RunPromptAsync()
    {
        await RunInternalAsync(iterationNumber: 0, feedback: null);
    }

    public async Task ApplyFeedbackAsync()
    {
        if (string.IsNullOrWhiteSpace(UserFeedback)) { StatusText = "Enter feedback first."; return; }

        AwaitingUserReview = false;
        // Iteration 5 is past any refinement limit (at most 2), so a feedback run always stops
        // after one successful pass. Being above 0, it also gets the viewport screenshot.
        await RunInternalAsync(iterationNumber: 5, feedback: UserFeedback);
        // Cleared after any return from the run, including early failures.
        UserFeedback = "";
    }

    // Every call is submit (job_id) then poll. iterationNumber > 0 is a
    // refinement pass (receives a fresh viewport screenshot); errors retry in
    // place up to ErrorRetryBudget against the same iteration (not refinement).
    private async Task RunInternalAsync(int iterationNumber, string? feedback)
    {
        // Re-entrancy guard. IsRunning is set before the first await, so a second click during a
        // run returns here.
        if (IsRunning) return;
        if (!IsAuthenticated) { StatusText = "Login required before running."; return; }

        IsRunning = true;
        // A fresh source per run. The finally block disposes it and nulls it so CancelJob on an
        // idle panel does nothing.
        _cts = new CancellationTokenSource();

        try
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null) { StatusText = "No active Rhino document."; return; }

            // Base64 the user's reference images once per run — reused across
            // refinement iterations and error retries. A file that cannot be read
            // stops the run before anything is submitted.
            var refImagesBase64 = new List<string>();
            foreach (var path in ParseReferenceImagePaths())
            {
                try
                {
                    var bytes = File.ReadAllBytes(path);
                    // An empty file is treated as unreadable, so it fails the run instead of
                    // sending an empty image.
                    if (bytes.Length == 0)
                        throw new IOException("The selected file is empty.");
                    refImagesBase64.Add(Convert.ToBase64String(bytes));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    StatusText = $"Reference image could not be loaded: {path}. Select it again using Browse. No generation was submitted.";
                    return;
                }
            }
            // Captured once before the loop and refreshed after each successful pass. It is only
            // attached when iterationNumber > 0.
            var viewportBase64 = await _capture.CaptureAsync();

            var ctx = new Dictionary<string, object?>
            {
                ["rhino_lang"] = RhinoLang,
                ["doc_name"] = doc.Name ?? "",
                ["object_count"] = doc.Objects.Count(o => !o.IsDeleted),
                ["domain"] = DomainKey,
                ["model"] = ModelKey,
                ["host_capabilities"] = HostCapabilities.Build(),
            };

            // Graph mode: the result is a Grasshopper graph that is injected into
            // Grasshopper — no script execution.
            if (IsGraphMode)
            {
                ctx[RhinoOutputMode.ContextKey] = RhinoOutputMode.Graph;
                ctx["host"] = "grasshopper";
            }

            int errorRetries = 0;
            string? failedScript = null;
            // Non-null while a compile/runtime-error retry is in flight: the job
            // that produced the failed script. Cleared on success.
            string? retryOfJobId = null;

            // Cancellation is checked here at the top of each pass. Leaving the loop this way
            // reports "Cancelled." below.
            while (!_cts.IsCancellationRequested)
            {
                StatusText = retryOfJobId != null
                    ? $"Repairing script ({errorRetries}/{ErrorRetryBudget}) — same generation…"
                    : iterationNumber == 0
                        ? "Submitting…"
                        : $"Iteration {iterationNumber} — submitting…";

                // Refresh live signals each pass: the scene may have changed
                // between iterations.
                ctx["object_count"] = doc.Objects.Count(o => !o.IsDeleted);
                ctx["doc_inventory"] = DocumentInventory.Build(doc, DocumentInventory.MaxListedObjects);

                var request = new PlanRequest
                {
                    Prompt = Prompt,
                    UserId = _state.AuthUsername ?? "",
                    Target = (int)PrismTarget.RhinoScript,
                    Context = ctx,
                    // Viewport shot only on refinement passes; reference images on
                    // every pass.
                    ViewportImageBase64 = iterationNumber > 0 ? viewportBase64 : null,
                    ReferenceImageBase64 = refImagesBase64.Count > 0 ? refImagesBase64[0] : null,
                    ReferenceImagesBase64 = refImagesBase64.Count > 0 ? refImagesBase64 : null,
                    IterationNumber = iterationNumber,
                    FeedbackHint = feedback,
                    PreviousScript = failedScript,
                    RetryOfJobId = retryOfJobId,
                    PreviousScores = new List<int>(_qualityScores),
                };

                var submitResp = await _http.SubmitPlanJobAsync(request, idempotencyKey: null, _cts.Token);
                if (submitResp is null) { StatusText = $"❌ Submit failed: {_http.LastError ?? "unknown"}"; return; }
                // Kept so CancelJob can cancel this job on the server. Reset in the finally block.
                _currentJobId = submitResp.JobId;

                // Persist enough state to recover this job if Rhino is closed
                // mid-run. Cleared once the job completes, fails or is cancelled.
                _state.SaveInterruptedJob(submitResp.JobId, Prompt, iterationNumber, _qualityScores);

                StatusText = "Waiting for AI…";
                var phaseProgress = new Progress<string>(s => StatusText = $"⏳ {s}");
                var result = await _http.PollUntilDoneAsync(submitResp.JobId, phaseProgress, _cts.Token);

                // The interrupted-job record is cleared once polling returns, whether the job
                // failed or finished. A plan that reports failure is still cleared first.
                if (result is null) { StatusText = $"❌ Job failed: {_http.LastError ?? "unknown"}"; _state.ClearInterruptedJob(); return; }
                _state.ClearInterruptedJob();
                if (!result.Success) { StatusText = $"❌ Plan failed: {result.Error ?? "unknown"}"; return; }

                // Graph mode: the result is a Grasshopper graph, not a Rhino
                // script — inject it and stop (no executor, no retries, no
                // refinement).
                if (IsGraphMode)
                {
                    // Graph results never reach the executor, so there is no error retry or
                    // refinement in this mode.
                    HandleGraphResult(result);
                    return;
                }

                ToolStepResult? lastStep = null;
                // Document edits are made on the UI thread. lastStep is written inside the
                // callback and read after it.
                RhinoApp.InvokeOnUiThread(() =>
                {
                    try
                    {
                        var results = _executor.ExecuteAll(doc, result.Calls, rollbackOnFailure: true);
                        lastStep = results.LastOrDefault();
                    }
                    catch (Exception ex)
                    {
                        // canRetry false routes this to the immediate stop branch rather than the
                        // repair loop.
                        lastStep = ToolStepResult.Fail(
                            $"Executor threw {ex.GetType().Name}: {ex.Message}. Automatic repair stopped because rollback could not be confirmed.",
                            canRetry: false);
                    }
                });

                // A null lastStep (executor returned no results) does not match this pattern and
                // is treated as success. Only the last step's outcome decides retry or stop.
                if (lastStep is { Success: false })
                {
                    if (!lastStep.CanRetry)
                    {
                        StatusText = $"❌ {lastStep.Error}";
                        return;
                    }

                    // With a budget of 5, one iteration can be submitted up to 6 times: the first
                    // try plus five repairs.
                    if (errorRetries < ErrorRetryBudget)
                    {
                        errorRetries++;
                        // Overwrites any user feedback for this iteration with the error text. The
                        // repair request carries the error, the failing script and the job it came
                        // from.
                        feedback = $"The previous script failed to compile or run with this error:\n{lastStep.Error}";
                        failedScript = ExtractScriptFromCalls(result.Calls);
                        retryOfJobId = submitResp.JobId;
                        // These flags go only to repair submissions. They are removed again after
                        // the first successful pass so later refinement passes do not carry them.
                        ctx["error_retry"] = true;
                        ctx["failed_execution_rolled_back"] = lastStep.DocumentRolledBack;
                        StatusText = $"⚠ Script error — auto-fixing (attempt {errorRetries}/{ErrorRetryBudget})…";
                        // Same iteration, do not refine. Loop without bumping iterationNumber.
                        continue;
                    }

                    StatusText = $"❌ Execution failed after {errorRetries} fix attempt(s): {lastStep.Error}";
                    return;
                }

                // Success — reset the per-iteration error budget so a chained
                // refinement gets its own full retry buffer.
                ctx.Remove("error_retry");
                ctx.Remove("failed_execution_rolled_back");
                failedScript = null;
                retryOfJobId = null;
                errorRetries = 0;

                // Fresh viewport frame for the next refinement pass.
                viewportBase64 = await _capture.CaptureAsync();

                // Track quality so the next iteration knows how good the last
                // one was.
                if (result.QualityScore.HasValue)
                    _qualityScores.Add(result.QualityScore.Value);

                // Early-exit gate: the backend says refinement should stop, even
                // if the iteration budget below would run more.
                if (result.ShouldStopRefinement)
                {
                    // The score appears only when the result has no calls and a score exists.
                    StatusText = result.Calls.Count > 0 || !result.QualityScore.HasValue
                        ? "✅ Result ready — review below"
                        : $"✅ Review complete (score: {result.QualityScore}/100) — review below";
                    AwaitingUserReview = true;
                    return;
                }

                // Decide what's next. If we've done enough auto passes, stop —
                // user reviews and decides what to do.
                int maxIter = AutoRefine ? MaxAutoIterations : 0;
                // AutoRefine off gives a limit of 0, so only iteration 0 runs. On, iterations 0, 1
                // and 2 run (three passes) before the user reviews.
                if (iterationNumber >= maxIter)
                {
                    var scoreTag = result.Calls.Count > 0 || !result.QualityScore.HasValue
                        ? ""
                        : $" (score: {result.QualityScore}/100)";
                    StatusText = maxIter == 0
                        ? $"✅ Result ready{scoreTag} — apply feedback below to edit"
                        : $"✅ Refinement complete{scoreTag} — review below";
                    AwaitingUserReview = true;
                    return;
                }

                // Chain — next pass. Backend will see the new viewport
                // screenshot + updated previous_scores.
                iterationNumber++;
                feedback = null;  // refinement pass uses backend's own guidance
            }

            StatusText = "Cancelled.";
        }
        catch (OperationCanceledException)
        {
            StatusText = "Cancelled.";
        }
        catch (Exception ex)
        {
            StatusText = $"❌ {ex.GetType().Name}: {ex.Message}";
        }
        finally
        {
            IsRunning = false;
            // A job this run submitted is no longer one to recover.
            if (_currentJobId is not null) _state.ClearInterruptedJob();
            _currentJobId = null;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Returns the first non-blank string "code" parameter across the calls, or null when none has
    /// one.
    /// </summary>
    private static string? ExtractScriptFromCalls(IEnumerable<PlanCall> calls)
    {
        foreach (var c in calls)
        {
            if (c.Params.ValueKind == JsonValueKind.Object
                && c.Params.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.String)
            {
                var s = code.GetString();
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
        }
        return null;
    }

    /// <summary>
    /// Graph-mode result: extract the <c>emit_gh_graph</c> call, validate it, and
    /// inject its original call JSON into Grasshopper.
    /// </summary>
    private void HandleGraphResult(PlanResult result)
    {
        // Tool names match exactly and case-sensitively. Only the first matching call is used.
        var graphCall = result.Calls.FirstOrDefault(c =>
            string.Equals(c.Tool, RhinoTools.EmitGhGraph, StringComparison.Ordinal));
        if (graphCall is null)
        {
            var got = result.Calls.Count == 0
                ? "none"
                : string.Join(", ", result.Calls.Select(c => c.Tool));
            StatusText = $"❌ Graph mode: backend returned no '{RhinoTools.EmitGhGraph}' call (got: {got}).";
            return;
        }

        // Parse first so a bad graph fails with an actionable message before any
        // Grasshopper instance is touched.
        var parsed = GraphSpecParser.Parse(graphCall);
        if (!parsed.Ok || parsed.Spec is null)
        {
            StatusText = "❌ Graph mode: invalid graph — " + parsed.ErrorSummary;
            return;
        }

        // The raw params JSON is injected, not the parsed spec. Parsing above only gates the
        // injection.
        var graphJson = graphCall.Params.GetRawText();
        StatusText = "Opening in Grasshopper…";
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                StatusText = SolraNixGraphHost.InjectFromJson(graphJson, null);
            }
            catch (Exception ex)
            {
                StatusText = $"❌ Grasshopper injection failed: {ex.GetType().Name}: {ex.Message}";
            }
        });
        AwaitingUserReview = true;
    }

    // ----- Login / Logout -----
    public async Task LoginAsync()
    {
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        { StatusText = "Enter username and password."; return; }

        StatusText = "Logging in…";
        var resp = await _http.LoginAsync(Username, Password);
        if (resp is null) { StatusText = $"Login failed: {_http.LastError ?? "unknown"}"; return; }

        _state.AuthToken = resp.Token;
        _state.AuthUsername = resp.Username;
        _state.AuthEmail = resp.Email;
        _state.AuthTokenExpiry = resp.ExpiresAt;
        _state.Save();
        // The password is cleared only on success, so a failed attempt can be retried as typed.
        Password = "";
        StatusText = $"Logged in as {resp.Username}.";
        // IsAuthenticated and CanRun are computed from state, so their changes must be raised by
        // hand.
        OnPropertyChanged(nameof(IsAuthenticated));
        OnPropertyChanged(nameof(CanRun));
        // The model list refresh is not awaited; login completes without waiting for it.
        _ = LoadModelsAsync();
    }

    public void Logout()
    {
        _http.ClearToken();
        _state.ClearAuth();
        StatusText = "Logged out.";
        OnPropertyChanged(nameof(IsAuthenticated));
        OnPropertyChanged(nameof(CanRun));
    }

    // ----- Two-way state used by the view -----
    private string _userFeedback = "";
    public string UserFeedback { get => _userFeedback; set => SetField(ref _userFeedback, value); }

    private string _password = "";
    public string Password { get => _password; set => SetField(ref _password, value); }

    // Script language reported to the backend.
    public string RhinoLang => "csharp";

    // Per-session quality scores from completed refinement iterations.
    private readonly List<int> _qualityScores = new();

    // ----- INotifyPropertyChanged boilerplate -----
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise no event. The return value tells callers whether the field changed.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
