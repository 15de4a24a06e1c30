/*
 * Captures the active Rhino viewport as a 1024×1024 PNG and returns it Base64-encoded through a
 * task that completes on the UI thread. The result is null when there is no active document or
 * view, or when the capture or encoding fails.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Rhino;
using Rhino.Display;

namespace CalmeNo.Core.Capture;

public class RhinoViewportCapture
{
    public Task<string?> CaptureAsync()
    {
        var tcs = new TaskCompletionSource<string?>();
        try
        {
            // The capture runs on the UI thread, and the task completes only when that callback
            // runs; a failure to schedule the callback faults the task instead.
            RhinoApp.InvokeOnUiThread(() =>
            {
                try { tcs.SetResult(CaptureCore()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
        }
        catch (Exception ex) { tcs.SetException(ex); }
        return tcs.Task;
    }

    static string? CaptureCore()
    {
        var doc  = RhinoDoc.ActiveDoc;
        var view = doc?.Views.ActiveView;
        if (view == null) return null;

        Bitmap? bmp = null;
        try
        {
            // Uses the "Shaded" display mode when it exists; otherwise the view's current mode is
            // used.
            var desc = DisplayModeDescription.FindByName("Shaded");
            bmp = desc != null
                ? view.CaptureToBitmap(new System.Drawing.Size(1024, 1024), desc)
                : view.CaptureToBitmap(new System.Drawing.Size(1024, 1024));
            if (bmp == null) return null;
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            return Convert.ToBase64String(ms.ToArray());
        }
        catch { return null; }
        finally { bmp?.Dispose(); }
    }
}
