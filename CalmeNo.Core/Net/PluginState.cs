using System.Text.Json;

namespace CalmeNo.Core.Net;

/// <summary>
/// Persists plugin state (auth token, interrupted job) in
/// %APPDATA%\SolraNix\rhino-state.json.
/// </summary>
public class PluginState
{
    /// <summary>
    /// Each user has one fixed file, so every instance reads and overwrites the same state.
    /// </summary>
    private static readonly string _statePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SolraNix", "rhino-state.json");

    /// <summary>
    /// Case-insensitive matching lets a hand-edited file with different key casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        WriteIndented              = true,
        PropertyNameCaseInsensitive = true
    };

    // ─── Persisted fields ─────────────────────────────────────────────────────

    public string?    AuthToken          { get; set; }
    public DateTime?  AuthTokenExpiry    { get; set; }
    public string?    AuthUsername       { get; set; }
    public string?    AuthEmail          { get; set; }
    public bool       AutoRefine         { get; set; } = false;   // default OFF — explicitly opt in

    // Interrupted job state
    public string?        InterruptedJobId           { get; set; }
    public int            InterruptedJobIteration    { get; set; }
    public List<int>      InterruptedJobPreviousScores { get; set; } = [];
    public string?        InterruptedJobPrompt       { get; set; }

    // ─── Load / Save ──────────────────────────────────────────────────────────

    public static PluginState Load()
    {
        try
        {
            if (File.Exists(_statePath))
            {
                var json = File.ReadAllText(_statePath);
                // A literal JSON null, a missing file, and unreadable or invalid content all yield
                // defaults.
                return JsonSerializer.Deserialize<PluginState>(json, _json) ?? new();
            }
        }
        catch { }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            // Write errors are swallowed, so a failed save leaves the state only in memory.
            File.WriteAllText(_statePath, JsonSerializer.Serialize(this, _json));
        }
        catch { }
    }

    public void ClearAuth()
    {
        AuthToken       = null;
        AuthTokenExpiry = null;
        AuthUsername    = null;
        AuthEmail       = null;
        Save();
    }

    public void ClearInterruptedJob()
    {
        InterruptedJobId             = null;
        InterruptedJobPrompt         = null;
        InterruptedJobIteration      = 0;
        // The list is emptied in place. That does not touch the caller's list because
        // SaveInterruptedJob stored a copy.
        InterruptedJobPreviousScores.Clear();
        Save();
    }

    public void SaveInterruptedJob(string jobId, string prompt, int iteration, List<int> previousScores)
    {
        InterruptedJobId             = jobId;
        InterruptedJobPrompt         = prompt;
        InterruptedJobIteration      = iteration;
        // This copies the list, so later changes by the caller don't alter the saved scores.
        InterruptedJobPreviousScores = [..previousScores];
        Save();
    }
}
