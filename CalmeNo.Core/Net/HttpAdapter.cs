using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalmeNo.Core.Models;

namespace CalmeNo.Core.Net;

/// <summary>
/// Handles auth, job submission, polling and cancellation against the SolraNix backend.
/// </summary>
public class HttpAdapter: IDisposable
{
    private static readonly TimeSpan SubmitTimeout = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan PollTimeout   = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan AuthTimeout   = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HealthTimeout = TimeSpan.FromSeconds(5);
    private const int MaxPollFailures = 5;

    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase
    };
    
    public string BackendUrl => Environment.GetEnvironmentVariable("SOLRANIX_BACKEND_URL") ?? "https://api.plugin-backend.example";

    private readonly HttpClient _http;
    private string? _token;

    public HttpAdapter()
    {
        _http = new HttpClient { Timeout = SubmitTimeout };
    }

    /// <summary>Creates a per-request linked cancellation source combining caller token with a timeout.</summary>
    private static (CancellationTokenSource cts, CancellationToken token) WithTimeout(
        TimeSpan timeout, CancellationToken ct)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        return (cts, cts.Token);
    }

    // ─── Auth ─────────────────────────────────────────────────────────────────

    public void SetToken(string token) => _token = token;
    public void ClearToken()           => _token = null;

    public bool IsAuthenticated => !string.IsNullOrEmpty(_token);

    public async Task<AuthResponse?> LoginAsync(
        string usernameOrEmail, string password, CancellationToken ct = default)
    {
        var url  = $"{BaseUrl}/v1/auth/login";
        var body = new { usernameOrEmail, password };
        using var resp = await PostJsonAsync(url, body, authenticated: false, AuthTimeout, ct);
        if (resp is null) return null;

        var result = await DeserializeAsync<AuthResponse>(resp, ct);
        if (result?.Token is { Length: > 0 })
        {
            _token = result.Token;
            return result;
        }
        return null;
    }

    public async Task<AuthResponse?> RegisterAsync(
        string username, string email, string password, CancellationToken ct = default)
    {
        var url  = $"{BaseUrl}/v1/auth/register";
        var body = new { username, email, password, confirmPassword = password };
        using var resp = await PostJsonAsync(url, body, authenticated: false, AuthTimeout, ct);
        if (resp is null) return null;

        var result = await DeserializeAsync<AuthResponse>(resp, ct);
        if (result?.Token is { Length: > 0 })
        {
            _token = result.Token;
            return result;
        }
        return null;
    }

    // ─── Subscription ─────────────────────────────────────────────────────────

    public async Task<SubscriptionResponse?> GetSubscriptionAsync(CancellationToken ct = default)
    {
        var url = $"{BaseUrl}/v1/me/subscription";
        using var resp = await GetAsync(url, AuthTimeout, ct);
        if (resp is null) return null;
        return await DeserializeAsync<SubscriptionResponse>(resp, ct);
    }

    // ─── Models ───────────────────────────────────────────────────────────────

    public async Task<List<ModelInfo>?> GetModelsAsync(CancellationToken ct = default)
    {
        var url = $"{BaseUrl}/v1/models";
        using var resp = await GetAsync(url, AuthTimeout, ct);
        if (resp is null) return null;
        return await DeserializeAsync<List<ModelInfo>>(resp, ct);
    }

    // ─── Jobs ─────────────────────────────────────────────────────────────────

    public async Task<SubmitJobResponse?> SubmitPlanJobAsync(
        PlanRequest request,
        string? idempotencyKey = null,
        CancellationToken ct = default)
    {
        var url     = $"{BaseUrl}/v1/PlanJobs";
        var content = new StringContent(
            JsonSerializer.Serialize(request, _json), Encoding.UTF8, "application/json");
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        AddAuthHeader(req);
        if (!string.IsNullOrEmpty(idempotencyKey))
            req.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);

        var (cts, token) = WithTimeout(SubmitTimeout, ct);
        using (cts)
        {
            try
            {
                using var resp = await _http.SendAsync(req, token);
                if (!resp.IsSuccessStatusCode)
                {
                    LastError = $"HTTP {(int)resp.StatusCode}";
                    try
                    {
                        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                        if (doc.RootElement.TryGetProperty("error", out var errEl)
                            && errEl.ValueKind == JsonValueKind.String)
                            LastError += ": " + errEl.GetString();
                    }
                    catch (JsonException) { /* body wasn't JSON — HTTP status alone is the error */ }
                    return null;
                }
                return await resp.Content.ReadFromJsonAsync<SubmitJobResponse>(_json, token);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }
    }

    public async Task<JobStatusResponse?> GetJobStatusAsync(string jobId, CancellationToken ct = default)
    {
        var url = $"{BaseUrl}/v1/PlanJobs/{jobId}";
        using var resp = await GetAsync(url, PollTimeout, ct);
        if (resp is null) return null;
        return await DeserializeAsync<JobStatusResponse>(resp, ct);
    }

    public async Task<bool> CancelJobAsync(string jobId, CancellationToken ct = default)
    {
        var url = $"{BaseUrl}/v1/PlanJobs/{jobId}";
        using var req = new HttpRequestMessage(HttpMethod.Delete, url);
        AddAuthHeader(req);

        var (cts, token) = WithTimeout(TimeSpan.FromSeconds(10), ct);
        using (cts)
        {
            try
            {
                using var resp = await _http.SendAsync(req, token);
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }
    }

    // ─── Health ───────────────────────────────────────────────────────────────

    public async Task<bool> CheckHealthAsync(CancellationToken ct = default)
    {
        var (cts, token) = WithTimeout(HealthTimeout, ct);
        using (cts)
        {
            try
            {
                var url = $"{BaseUrl}/health";
                using var resp = await _http.GetAsync(url, token);
                if (!resp.IsSuccessStatusCode) return false;
                var json = await resp.Content.ReadAsStringAsync(token);
                using var doc = JsonDocument.Parse(json);
                return doc.RootElement.TryGetProperty("status", out var s) &&
                       s.GetString() == "ok";
            }
            catch { return false; }
        }
    }

    // ─── Polling helper ───────────────────────────────────────────────────────

    public async Task<PlanResult?> PollUntilDoneAsync(
        string jobId,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Consecutive failed status reads; a status that keeps failing ends the poll with its
        // LastError.
        int failures = 0;
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(1500, ct);
            var status = await GetJobStatusAsync(jobId, ct);
            if (status is null) { if (++failures == MaxPollFailures) return null; continue; }
            failures = 0;

            progress?.Report(status.StatusName);

            switch (status.Status)
            {
                case 2: return status.Result;   // Succeeded
                case 3: LastError = status.Error ?? "Job failed"; return null;
                case 4: LastError = "Job cancelled"; return null;
            }
        }
        return null;
    }

    // ─── Error tracking ───────────────────────────────────────────────────────

    public string? LastError { get; private set; }

    public void ClearLastError() => LastError = null;

    // ─── Helpers ──────────────────────────────────────────────────────────────

    private string BaseUrl => BackendUrl.TrimEnd('/');

    private async Task<HttpResponseMessage?> GetAsync(string url, TimeSpan timeout, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        AddAuthHeader(req);

        var (cts, token) = WithTimeout(timeout, ct);
        using (cts)
        {
            try
            {
                var resp = await _http.SendAsync(req, token);
                if (!resp.IsSuccessStatusCode)
                {
                    LastError = $"HTTP {(int)resp.StatusCode}";
                    resp.Dispose();
                    return null;
                }
                return resp;
            }
            catch (Exception ex) { LastError = ex.Message; return null; }
        }
    }

    private async Task<HttpResponseMessage?> PostJsonAsync(
        string url, object body, bool authenticated, TimeSpan timeout, CancellationToken ct)
    {
        var content = new StringContent(
            JsonSerializer.Serialize(body, _json), Encoding.UTF8, "application/json");
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        if (authenticated) AddAuthHeader(req);

        var (cts, token) = WithTimeout(timeout, ct);
        using (cts)
        {
            try
            {
                var resp = await _http.SendAsync(req, token);
                if (!resp.IsSuccessStatusCode)
                {
                    LastError = $"HTTP {(int)resp.StatusCode}";
                    resp.Dispose();
                    return null;
                }
                return resp;
            }
            catch (Exception ex) { LastError = ex.Message; return null; }
        }
    }

    private void AddAuthHeader(HttpRequestMessage req)
    {
        if (!string.IsNullOrEmpty(_token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
    }

    private async Task<T?> DeserializeAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        try { return await resp.Content.ReadFromJsonAsync<T>(_json, ct); }
        catch (Exception ex) { LastError = ex.Message; return default; }
    }

    public void Dispose() => _http.Dispose();
}
