using Hostpanel.Sdk.Plugins.Store;

namespace Renrelia.Hostpanel.Plugins.Twilio.Tests;

/// <summary>Offers only the plain IPluginStore calls over another store; a broken one fails every read.</summary>
internal sealed class PlainStore(IPluginStore inner, bool broken = false) : IPluginStore
{
    public Task<string?> GetAsync(string key, CancellationToken ct)
        => broken ? Task.FromException<string?>(new IOException("The store is down.")) : inner.GetAsync(key, ct);

    public Task SetAsync(string key, string value, CancellationToken ct) => inner.SetAsync(key, value, ct);

    public Task RemoveAsync(string key, CancellationToken ct) => inner.RemoveAsync(key, ct);
}
