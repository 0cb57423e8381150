/*
 * Starts a similarity search as soon as it is constructed and publishes status text through Notice
 * and the Changed event. It also exposes matches as an async stream that polls a shared list.
 */
using System.Runtime.CompilerServices;

namespace ZenneDor.Preview;

public sealed class SimilaritySearchJob
{
    /// <summary>
    /// Shared by every job, so at most two searches run at once; the others keep the queued notice
    /// until a slot frees.
    /// </summary>
    private static readonly SemaphoreSlim Slots = new(2);
    private readonly CancellationTokenSource _cancellation = new();
    private readonly List<SimilarityMatch> _matches = [];
    private string _notice = "Поиск в очереди…";
    public string Notice => Volatile.Read(ref _notice);
    /// <summary>
    /// Raised on background threads, so subscribers must marshal to their own context.
    /// </summary>
    public event Action? Changed;
    public Task<SimilarityResult> Completion { get; }
    public SimilaritySearchJob(string root, SimilarityRequest request)
    {
        Completion = Task.Run(async () =>
        {
            // If the search is cancelled while waiting here, Completion ends cancelled without
            // entering the try, so no slot is released that was never taken.
            await Slots.WaitAsync(_cancellation.Token);
            try { Report("Поиск похожих…"); var result = await ImageSimilarity.FindAsync(root, request, null, 0, count => Report($"Поиск похожих… Проверено: {count} · Найдено: {_matches.Count}"), _cancellation.Token, match => { int total; lock (_matches) { _matches.Add(match); total = _matches.Count; } Report($"Поиск похожих… Найдено: {total}"); }); Report($"Похожих: {result.Matches.Count} · Проверено: {result.Checked} · Пропущено: {result.Skipped} · Образец: {request.Reference.Name}"); return result; }
            finally { Slots.Release(); }
        });
        // Only a failure replaces the notice; after a cancellation the last progress text remains.
        Completion.ContinueWith(t => Report("Поиск похожих: " + t.Exception!.GetBaseException().Message), CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }
    private void Report(string notice) { Volatile.Write(ref _notice, notice); Changed?.Invoke(); }
    public void Cancel() => _cancellation.Cancel();
    public async IAsyncEnumerable<SimilarityMatch> ReadMatchesAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        var yielded = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Completion is read before the snapshot, so every match added before the search ended
            // is drained in that final pass.
            var finished = Completion.IsCompleted;
            SimilarityMatch[] batch; lock (_matches) batch = _matches.GetRange(yielded, _matches.Count - yielded).ToArray();
            foreach (var match in batch) { ct.ThrowIfCancellationRequested(); yielded++; yield return match; }
            // Awaiting Completion passes a failure or cancellation of the search on to the reader.
            if (finished) { await Completion.WaitAsync(ct); yield break; }
            await Task.Delay(200, ct);
        }
    }
}
