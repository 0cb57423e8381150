/*
 * Produces a PNG preview of one slide by automating PowerPoint over COM on a dedicated STA thread,
 * returning the image bytes, its size and the slide count, or null so callers can fall back.
 * RenderAsync admits one call at a time through a one-slot semaphore, applies a 20-second timeout
 * linked to the caller's token, and hands Export to a background thread whose outcome returns
 * through a TaskCompletionSource. Export reuses a saved, already open copy of the file or opens
 * the file itself with macros forced off, scales the export to fit the requested maximum
 * dimension, and releases every COM object in its finally block.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using ZenneDor.Preview.Decoding;

namespace ZenneDor.App;

public sealed class PowerPointSlideRenderer(Action<string>? log = null) : IPptxSlideRenderer
{
    private readonly Action<string>? _log = log;
    // ProgIDs can be classic or registered side by side. Resolve apartment-neutral here;
    // the dedicated STA worker below owns activation and automation.
    private readonly Type? _applicationType = Type.GetTypeFromProgID("PowerPoint.Application");
    /// <summary>
    /// The worker thread releases this, not RenderAsync, so the slot stays held until COM cleanup
    /// finishes, even after a timeout has already returned.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// When the ProgID is not registered, RenderAsync returns null at once without starting a
    /// thread.
    /// </summary>
    public bool IsAvailable => _applicationType is not null;

    // Bump whenever the preview pipeline's output style changes, so cached previews made
    // under an older style are not served by the shared thumbnail cache.
    public string CacheIdentity => "powerpoint-png-v1";

    public async Task<DecodeResult?> RenderAsync(string path, int slideNumber, int maxDimension, CancellationToken ct)
    {
        if (!IsAvailable) return null;
        // The 20-second limit also covers waiting for the gate, so a queued call can time out
        // before it starts.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            // COM proxies are apartment-bound. Run the complete activate/export/release life
            // cycle on one explicit STA worker, independent of the caller's thread and pool.
            await _gate.WaitAsync(timeout.Token);
            // Continuations run asynchronously, so the awaiting caller never resumes inline on the
            // STA worker thread.
            var completion = new TaskCompletionSource<DecodeResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
            var token = timeout.Token;
            var worker = new Thread(() =>
            {
                try
                {
                    completion.TrySetResult(Export(path, slideNumber, maxDimension, token));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation seen inside Export ends the task as cancelled: RenderAsync
                    // turns a timeout into null and rethrows when the caller cancelled.
                    completion.TrySetCanceled();
                }
                catch (Exception error)
                {
                    // Any other COM or file failure is logged and becomes null.
                    _log?.Invoke("PowerPoint preview fallback: " + error.Message);
                    completion.TrySetResult(null);
                }
                finally
                {
                    _gate.Release();
                }
            })
            { IsBackground = true, Name = "FM PowerPoint preview" };
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
            // On timeout this await ends early, while the worker keeps running and finishes its
            // cleanup in the background.
            return await completion.Task.WaitAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the timeout is swallowed; cancellation through the caller's own token
            // propagates.
            _log?.Invoke("PowerPoint preview timed out; using fallback.");
            return null;
        }
    }

    private DecodeResult? Export(string path, int number, int maxDimension, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Checked before activation, so cleanup quits the application only if this call caused it
        // to start.
        var alreadyRunning = Process.GetProcessesByName("POWERPNT").Length > 0;
        dynamic? application = null, presentations = null, presentation = null, slides = null, slide = null, pageSetup = null;
        string? directory = null;
        // Set only when this call opened the deck, so a deck the user already had open is never
        // closed.
        var opened = false;
        try
        {
            application = Activator.CreateInstance(_applicationType!);
            _log?.Invoke($"PowerPoint automation: {application!.Name}, version={application.Version}");
            presentations = application!.Presentations;
            for (var i = 1; i <= (int)presentations!.Count; i++)
            {
                var candidate = presentations[i];
                // Both sides are compared as full paths and without regard to case.
                if (string.Equals((string)candidate.FullName, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                {
                    // A matching deck whose Saved is not -1 is skipped rather than exported,
                    // because it may hold edits that are not on disk.
                    if ((int)candidate.Saved != -1) { Release(candidate); return null; }
                    presentation = candidate;
                    break;
                }
                Release(candidate);
            }
            if (presentation is null)
            {
                // The previous setting is restored in the finally block even when Open throws.
                var securityBefore = (int)application.AutomationSecurity;
                try
                {
                    application.AutomationSecurity = 3; // msoAutomationSecurityForceDisable
                    presentation = presentations.Open(Path.GetFullPath(path), -1, 0, 0);
                    opened = true;
                }
                finally { application.AutomationSecurity = securityBefore; }
            }
            ct.ThrowIfCancellationRequested();

            slides = presentation!.Slides;
            var total = (int)slides.Count;
            if (total == 0) return null;
            pageSetup = presentation.PageSetup;
            var sourceWidth = (double)pageSetup.SlideWidth;
            var sourceHeight = (double)pageSetup.SlideHeight;
            // The longer side maps to maxDimension and the shorter side keeps the aspect ratio, so
            // a 960x540 slide at 512 gives 512x288.
            var width = Math.Max(1, (int)Math.Round(maxDimension * sourceWidth / Math.Max(sourceWidth, sourceHeight)));
            var height = Math.Max(1, (int)Math.Round(maxDimension * sourceHeight / Math.Max(sourceWidth, sourceHeight)));
            // Out-of-range numbers are clamped: 0 gives slide 1, and 99 in a 10-slide deck gives
            // slide 10.
            slide = slides[Math.Clamp(number, 1, total)];

            // Per-call directory: no cross-instance races, and cleanup is total.
            directory = Directory.CreateTempSubdirectory("fm-pptx-").FullName;
            var output = Path.Combine(directory, "slide.png");
            slide.Export(output, "PNG", width, height);
            ct.ThrowIfCancellationRequested();

            // The bytes are read here because the finally block deletes the directory.
            var bytes = File.ReadAllBytes(output);
            _log?.Invoke($"PowerPoint preview: slide={number}/{total}, size={width}x{height}, source={path}");
            return new DecodeResult(bytes, width, height, total);
        }
        finally
        {
            Release(slide); Release(slides); Release(pageSetup);
            try { if (opened && presentation is not null) presentation.Close(); } catch (Exception e) { _log?.Invoke("PowerPoint preview close: " + e.Message); }
            Release(presentation);
            // Quits only if the application was not running before and no presentations remain
            // open.
            try { if (!alreadyRunning && application is not null && presentations is not null && (int)presentations.Count == 0) application.Quit(); }
            catch (Exception e) { _log?.Invoke("PowerPoint preview cleanup: " + e.Message); }
            Release(presentations); Release(application);
            if (directory is not null) Directory.Delete(directory, true);
        }
    }

    private static void Release(object? value)
    {
        // Null and non-COM values are ignored, so the finally block can pass variables that were
        // never assigned.
        if (value is not null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
    }
}
