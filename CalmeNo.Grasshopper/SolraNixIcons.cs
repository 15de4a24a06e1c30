using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace CalmeNo.Grasshopper;

/// <summary>
/// Brand icons (24-px PNG mark, embedded as a resource). Loaded lazily once and shared by the
/// Grasshopper component and the assembly-info node. Resource missing or fails to decode →
/// returns null → Grasshopper falls back to its default icon, so this never breaks loading.
/// </summary>
internal static class SolraNixIcons
{
    // The logical resource name mirrors the folder structure: the mark ships as
    // Resources/solranix-24.png [lower-case extension]. Keep in sync with the
    // <EmbeddedResource> — so the path and the embedding always agree.
    private const string ResourceName = "CalmeNo.Grasshopper.Resources.solranix-24.png";
    /// <summary>
    /// Cached across all instances; a failed load leaves it null and is never retried.
    /// </summary>
    private static Bitmap? _mark;
    private static bool _loadAttempted;

    internal static Bitmap? Mark
    {
        get
        {
            // The flag is set before loading, so a failure is attempted and logged once and later
            // calls just return null.
            if (_loadAttempted)
                return _mark;
            _loadAttempted = true;
            try
            {
                // The resource name is case-sensitive and must match the embedded file path
                // exactly, or the stream is null.
                using var stream = typeof(SolraNixIcons).Assembly.GetManifestResourceStream(ResourceName);
                if (stream != null)
                {
                    // GDI+ still wants the underlying stream alive for the bitmap's lifetime, so
                    // we materialize a copy into our own MemoryStream before the using-block
                    // disposes the assembly stream.
                    var copy = new MemoryStream();
                    stream.CopyTo(copy);
                    copy.Position = 0;
                    _mark = new Bitmap(copy);
                }
                else
                {
                    // Log the missing resource name so a rename surfaces here instead of
                    // silently falling back to Grasshopper's default icon.
                    PrismLog.Info($"Icon resource '{ResourceName}' not found — using Grasshopper's default.");
                }
            }
            catch (Exception ex)
            {
                PrismLog.Info($"Icon load failed ({ex.GetType().Name}: {ex.Message}) — using Grasshopper's default.");
                /* fall through with _mark = null */
            }
            return _mark;
        }
    }
}

/// <summary>
/// Verbose plugin logging: every component run, outgoing request, response and error is
/// appended (timestamped) to a log file. Never lets logging throw.
/// </summary>
public static class PrismLog
{
    /// <summary>
    /// Serialises appends so concurrent log calls cannot interleave lines or collide on the file.
    /// </summary>
    private static readonly object _lock = new object();
    private static string? _path;

    /// <summary>Absolute path of the plugin log file.</summary>
    public static string LogPath => _path ?? (_path = ResolvePath());

    private static string ResolvePath()
    {
        try
        {
            // Prefer the shared logs folder when it exists; otherwise fall back to %LocalAppData%.
            var shared = @"G:\BlenderAddOnProject\.llm-queue\logs";
            // Used only when the directory already exists; this method never creates it.
            if (Directory.Exists(shared))
                return Path.Combine(shared, "solranix-plugin.log");
        }
        catch { /* fall through to fallback */ }
        var fallback = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SolraNix", "logs");
        // When the folder cannot be created, appends fail later and are swallowed by Write.
        try { Directory.CreateDirectory(fallback); } catch { }
        return Path.Combine(fallback, "solranix-plugin.log");
    }

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    /// <summary>
    /// The stack trace goes on following lines, so one error can span several log lines.
    /// </summary>
    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex == null ? message : $"{message} — {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (_lock)
            {
                File.AppendAllText(LogPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch { /* logging must never break Grasshopper */ }
    }

    /// <summary>Trim a long string for a one-line log entry.</summary>
    public static string Short(string s, int max = 120) =>
        string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s.Substring(0, max) + "…").Replace("\r", " ").Replace("\n", " ");
}
