using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

/// <summary>
/// Syncs every invoice, moving forward from where the last run stopped. A page is processed
/// and only then is the cursor moved past it, so a run that stops mid-way begins that page again and
/// every invoice on it is found already synced. The moving window is re-read with an overlap wherever
/// the host's <c>changedSince</c> filter is inclusive, so nothing is skipped between a run and the one
/// after it.
/// </summary>
public sealed class Backfill
{
    /// <summary>How far before a clean run's start the next run's window begins.</summary>
    private static readonly TimeSpan Overlap = TimeSpan.FromMinutes(5);

    /// <summary>The most pages one call will walk, so a host that never stops returning a cursor cannot hold a request open.</summary>
    public const int MaxPagesPerRequest = 20;

    private readonly ClientSync _sync;
    private readonly BackfillStore _store;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;

    public Backfill(ClientSync sync, BackfillStore store, TimeProvider timeProvider, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(sync);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);
        _sync = sync;
        _store = store;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>The checkpoint the next run will start from.</summary>
    public Task<BackfillCheckpoint> DescribeAsync(CancellationToken ct) => _store.ReadAsync(ct);

    /// <summary>
    /// Runs as many pages as the host supplies, starting where the last run stopped unless
    /// <paramref name="full"/> asks for every invoice over again. Stops at the first invoice the
    /// vendor would not take right now.
    /// </summary>
    public async Task<BackfillReport> RunAsync(IPluginHostBillingDocumentsApi documents, bool full, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(documents);
        // A full run starts from an empty checkpoint. That drops any run in progress and leaves
        // the window with no lower edge.
        var checkpoint = full ? new BackfillCheckpoint() : await _store.ReadAsync(ct).ConfigureAwait(false);
        // RunStartedAt is set only while a run is in progress. A resumed run keeps its window,
        // cursor and failure count.
        if (checkpoint.RunStartedAt is null)
        {
            // Recorded once at the start of a run and carried over every page after, so a failure
            // anywhere in the run leaves the window inclusive of the whole run.
            checkpoint = checkpoint with
            {
                RunStartedAt = _timeProvider.GetUtcNow(),
                RunChangedSince = checkpoint.CompletedUpTo,
                Cursor = null,
                RunFailed = 0,
            };
        }
        var processed = 0;
        var synced = 0;
        var pending = 0;
        var failed = 0;
        for (var pageNumber = 0; pageNumber < MaxPagesPerRequest; pageNumber++)
        {
            // Only this page's failures are added to RunFailed, so the count carries across calls.
            // For example, 2 from earlier calls plus 1 here gives 3.
            var failedBefore = failed;
            var page = await ReadPageAsync(documents, checkpoint, ct).ConfigureAwait(false);
            foreach (var document in page.Documents)
            {
                var record = await _sync.SyncDocumentAsync(document, ct).ConfigureAwait(false);
                processed++;
                switch (record.State)
                {
                    case SyncState.Synced or SyncState.Skipped:
                        synced++;
                        break;
                    case SyncState.Pending:
                        pending++;
                        break;
                    default:
                        failed++;
                        break;
                }
                if (record.State == SyncState.Pending)
                {
                    // The cursor is still at this page, so the next run reads this page again from
                    // its start.
                    await _store.SaveAsync(checkpoint with { RunFailed = checkpoint.RunFailed + failed - failedBefore }, ct).ConfigureAwait(false);
                    _logger.LogWarning("QuickBooks Online backfill stopped: {ErrorCode}", record.LastError);
                    return new(processed, synced, pending, failed, Complete: false, record.LastError);
                }
            }
            // The cursor moves only after every document on the page has been handled.
            checkpoint = checkpoint with { Cursor = page.NextCursor, RunFailed = checkpoint.RunFailed + failed - failedBefore };
            if (page.NextCursor is null)
            {
                return await FinishAsync(checkpoint, processed, synced, pending, failed, ct).ConfigureAwait(false);
            }
            // Every page but the last is saved here. After the last page, FinishAsync writes a
            // fresh checkpoint instead.
            await _store.SaveAsync(checkpoint, ct).ConfigureAwait(false);
        }
        // The page cap was reached. The saved checkpoint still holds RunStartedAt and the cursor,
        // so the next call continues this same run.
        return new(processed, synced, pending, failed, Complete: false, Error: null);
    }

    private static async Task<BillingDocumentPage> ReadPageAsync(
        IPluginHostBillingDocumentsApi documents, BackfillCheckpoint checkpoint, CancellationToken ct)
    {
        // At 100 per page and 20 pages, one call handles at most 2,000 invoices.
        var query = new BillingDocumentQuery(
            BillingDocumentKind.Invoice,
            ChangedSince: checkpoint.RunChangedSince,
            Cursor: checkpoint.Cursor,
            Limit: 100);
        try
        {
            return await documents.GetBillingDocumentsAsync(query, ct).ConfigureAwait(false);
        }
        catch (ArgumentException) when (checkpoint.Cursor is not null)
        {
            // A cursor the host no longer holds must not strand the run. Starting over finds every
            // synced invoice again by its remote id, so going back loses no work.
            return await documents.GetBillingDocumentsAsync(query with { Cursor = null }, ct).ConfigureAwait(false);
        }
    }

    private async Task<BackfillReport> FinishAsync(
        BackfillCheckpoint checkpoint, int processed, int synced, int pending, int failed, CancellationToken ct)
    {
        // A run that failed anywhere leaves the whole window re-read next time, widened by nothing: it
        // already starts at the beginning of the run.
        var completedUpTo = checkpoint.RunFailed == 0
            ? checkpoint.RunStartedAt!.Value - Overlap
            : checkpoint.RunChangedSince;
        // Leaving out RunStartedAt, Cursor and RunFailed makes the next call begin a new run.
        await _store.SaveAsync(new BackfillCheckpoint
        {
            CompletedUpTo = completedUpTo,
            LastRunAt = _timeProvider.GetUtcNow(),
        }, ct).ConfigureAwait(false);
        return new(processed, synced, pending, failed, Complete: true, Error: null);
    }
}

/// <summary>Where a backfill has reached. Processed documents carry their own versions, so nothing here can make one sync twice.</summary>
public sealed record BackfillCheckpoint
{
    /// <summary>Everything changed on or before this is known synced at the version it had then.</summary>
    public DateTimeOffset? CompletedUpTo { get; init; }
    /// <summary>When the run now in progress began; <see langword="null"/> between runs.</summary>
    public DateTimeOffset? RunStartedAt { get; init; }
    /// <summary>The lower edge of the current run's window.</summary>
    public DateTimeOffset? RunChangedSince { get; init; }
    /// <summary>Where the run now in progress will resume; <see langword="null"/> means its first page.</summary>
    public string? Cursor { get; init; }
    /// <summary>Documents the current run had to leave failed.</summary>
    public int RunFailed { get; init; }
    /// <summary>When a run last ran to the end.</summary>
    public DateTimeOffset? LastRunAt { get; init; }
}

/// <summary>What one backfill request did.</summary>
public sealed record BackfillReport(int Processed, int Synced, int Pending, int Failed, bool Complete, string? Error);
