using System;
using System.IO;
using CalmeNo.Grasshopper.Graph;
using Rhino;

namespace CalmeNo.Grasshopper;

/// <summary>
/// Graph-mode delivery: take a generated graph definition, turn it into a real <c>.ghx</c> via
/// <see cref="GraphBuilder"/>, and open it in Grasshopper.
/// </summary>
public static class SolraNixGraphHost
{
    /// <summary>
    /// Build <c>graphJson</c> (a <c>gh-graph/1</c> dict) into a temp (or given) <c>.ghx</c> and open it
    /// in Grasshopper. Returns a short status string ("Graph: 12 nodes / 11 wires opened in
    /// Grasshopper." on success, or an error prefixed with "Graph:"). Never throws.
    /// </summary>
    public static string InjectFromJson(string graphJson, string? ghxPath)
    {
        // Every failure path below returns a status string instead of throwing, so callers can
        // show the result directly.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(graphJson);
            // The JSON document is disposed at the end of this method, so the parsed spec must not
            // keep references into doc.RootElement beyond this scope.
            var parse = CalmeNo.Core.Execution.GraphSpecParser.Parse(doc.RootElement);
            if (!parse.Ok || parse.Spec is null)
                return $"Graph: invalid definition — {parse.ErrorSummary}";
            var spec = parse.Spec;

            string target;
            if (!string.IsNullOrWhiteSpace(ghxPath))
            {
                target = ghxPath;
                var dir = Path.GetDirectoryName(target);
                // A bare file name has an empty directory part; creating it is skipped then and
                // the file is written relative to the current directory.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            }
            else
            {
                var dir = Path.Combine(Path.GetTempPath(), "SolraNix");
                Directory.CreateDirectory(dir);
                // A fresh GUID per call keeps repeated injections from overwriting each other's
                // temp files; these files are never deleted here.
                target = Path.Combine(dir, $"solranix-{Guid.NewGuid():N}.ghx");
            }

            using (var gh = new global::Grasshopper.Kernel.GH_Document())
            {
                // Populate targets a throwaway document that is disposed after writing; only the
                // saved file survives to be opened.
                var res = GraphBuilder.Populate(gh, spec);
                PrismLog.Info($"panel-graph: built ok={res.Ok}, {res.NodesPlaced} nodes, {res.WiresMade} wires; {PrismLog.Short(res.Summary, 120)}");
                if (!res.Ok) return $"Graph build failed: {res.Summary}";
                if (!GraphBuilder.WriteGhx(gh, target, out var ghErr))
                    return $"Graph: could not write definition — {ghErr}";
            }

            // Grasshopper is reached through its plug-in object; null when it isn't running.
            var ghApp = RhinoApp.GetPlugInObject("Grasshopper");
            if (ghApp is null)
                return $"Graph saved ({Path.GetFileName(target)}), but Grasshopper isn't running to open it.";
            // OpenDocument is looked up by reflection with a single string parameter; when the
            // plug-in object exposes no such overload the saved path is reported instead.
            var open = ghApp.GetType().GetMethod("OpenDocument", new[] { typeof(string) });
            if (open is null)
                return $"Graph saved to {target}; open it in Grasshopper (no OpenDocument entry point).";
            bool opened = false;
            // Only a boolean true return counts as opened; a void or non-bool result leaves opened
            // false and falls to the manual-open message.
            try { opened = open.Invoke(ghApp, new object[] { target }) is bool b && b; }
            catch (Exception inner)
            {
                PrismLog.Error("panel-graph: OpenDocument failed", inner);
                return $"Graph saved to {target}; open it in Grasshopper (auto-open failed: {inner.Message}).";
            }
            // Showing the editor is optional, and any failure here must not change the
            // already-decided outcome.
            try { ghApp.GetType().GetMethod("ShowEditor", Type.EmptyTypes)?.Invoke(ghApp, null); } catch { /* best-effort */ }

            PrismLog.Info($"panel-graph: opened {Path.GetFileName(target)} (ok={opened}), {spec.Nodes.Count} nodes / {spec.Edges.Count} edges");
            return opened
                ? $"Graph: {spec.Nodes.Count} nodes / {spec.Edges.Count} wires opened in Grasshopper."
                : $"Graph saved to {target}; open it manually in Grasshopper.";
        }
        catch (Exception ex)
        {
            PrismLog.Error("SolraNixGraphHost.InjectFromJson failed", ex);
            return $"Graph: injection error — {ex.Message}";
        }
    }
}
