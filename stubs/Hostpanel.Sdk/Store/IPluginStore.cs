// Stands in for the Hostpanel plugin SDK, which no registry serves: only what the Twilio plugin calls.
namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>The plugin's own key-value store, kept by the host across calls.</summary>
public interface IPluginStore
{
    /// <summary>The value, or null when the key is absent.</summary>
    Task<string?> GetAsync(string key, CancellationToken ct);

    Task SetAsync(string key, string value, CancellationToken ct);

    Task RemoveAsync(string key, CancellationToken ct);
}
