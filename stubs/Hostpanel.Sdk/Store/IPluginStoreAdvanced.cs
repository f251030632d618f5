// Stands in for the Hostpanel plugin SDK, which no registry serves: only what the Twilio plugin calls.
namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>A store that also offers an atomic claim and entries that lapse after a lifetime.</summary>
public interface IPluginStoreAdvanced : IPluginStore
{
    /// <summary>Sets the value only when the key is absent, in one step; true when it was set.</summary>
    Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan lifetime, CancellationToken ct);

    Task SetAsync(string key, string value, TimeSpan lifetime, CancellationToken ct);
}
