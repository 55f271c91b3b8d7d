// Stand-in for the panel's plugin store: an in-memory IPluginStoreAdvanced whose entries with a
// lifetime expire on the given clock. Used by the example host and the tests, never by the plug-in.
using Hostpanel.Sdk.Plugins.Store;

namespace Hostpanel.Hosts;

/// <summary>The panel's plugin store, held in memory.</summary>
public sealed class MemoryPluginStore(TimeProvider timeProvider) : IPluginStoreAdvanced
{
    private readonly Dictionary<string, (string Value, DateTimeOffset? ExpiresAt)> _entries = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    /// <summary>A store whose entries expire on the system clock.</summary>
    public MemoryPluginStore()
        : this(TimeProvider.System)
    {
    }

    /// <inheritdoc />
    public Task<string?> GetAsync(string key, CancellationToken ct)
    {
        lock (_gate)
        {
            return Task.FromResult(Live(key));
        }
    }

    /// <inheritdoc />
    public Task SetAsync(string key, string value, CancellationToken ct) => SetAsync(key, value, null, ct);

    /// <inheritdoc />
    public Task SetAsync(string key, string value, TimeSpan? lifetime, CancellationToken ct)
    {
        lock (_gate)
        {
            _entries[key] = (value, timeProvider.GetUtcNow() + lifetime);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan? lifetime, CancellationToken ct)
    {
        lock (_gate)
        {
            if (Live(key) is not null)
            {
                return Task.FromResult(false);
            }

            _entries[key] = (value, timeProvider.GetUtcNow() + lifetime);
            return Task.FromResult(true);
        }
    }

    /// <inheritdoc />
    public Task<bool> RemoveAsync(string key, CancellationToken ct)
    {
        lock (_gate)
        {
            // An expired entry counts as already gone.
            var removed = Live(key) is not null;
            _entries.Remove(key);
            return Task.FromResult(removed);
        }
    }

    /// <summary>The value under the key, dropping it first when it has expired. Called under the lock.</summary>
    private string? Live(string key)
    {
        if (!_entries.TryGetValue(key, out var entry))
        {
            return null;
        }

        if (entry.ExpiresAt <= timeProvider.GetUtcNow())
        {
            _entries.Remove(key);
            return null;
        }

        return entry.Value;
    }
}
