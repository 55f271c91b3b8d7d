// Stand-in for the panel's plugin SDK (Hostpanel.Sdk): the plugin store contracts, only the members
// the plug-in calls. The panel hands the plug-in an implementation; stubs/Hosts has an in-memory one.
namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>The plug-in's own key-value store, kept by the panel.</summary>
public interface IPluginStore
{
    /// <summary>The value under <paramref name="key"/>, or null when none is stored.</summary>
    Task<string?> GetAsync(string key, CancellationToken ct);

    /// <summary>Stores <paramref name="value"/> under <paramref name="key"/>, replacing any value there.</summary>
    Task SetAsync(string key, string value, CancellationToken ct);

    /// <summary>Removes the value under <paramref name="key"/>; true only for the call that removed it.</summary>
    Task<bool> RemoveAsync(string key, CancellationToken ct);
}

/// <summary>A store that also keeps entries for a limited time and writes them atomically.</summary>
public interface IPluginStoreAdvanced : IPluginStore
{
    /// <summary>Stores a value that expires after <paramref name="lifetime"/>, or never when it is null.</summary>
    Task SetAsync(string key, string value, TimeSpan? lifetime, CancellationToken ct);

    /// <summary>Stores a value only when the key holds none; true when this call wrote it.</summary>
    Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan? lifetime, CancellationToken ct);
}

/// <summary>Thrown when the plug-in's share of the store is used up.</summary>
public sealed class PluginStoreQuotaException : Exception
{
    /// <summary>Creates the exception with a fixed message.</summary>
    public PluginStoreQuotaException()
        : base("The plugin store quota is exhausted.")
    {
    }
}
