// Stands in for Hostpanel's plugin store: an in-memory IPluginStoreAdvanced, lifetimes counted on the TimeProvider.
using Hostpanel.Sdk.Plugins.Store;

namespace Hostpanel.Host;

public sealed class InMemoryPluginStore(TimeProvider time) : IPluginStoreAdvanced
{
    private readonly Dictionary<string, (string Value, DateTimeOffset Expires)> _entries = new(StringComparer.Ordinal);

    public Task<string?> GetAsync(string key, CancellationToken ct)
    {
        lock (_entries)
        {
            return Task.FromResult(Find(key));
        }
    }

    public Task SetAsync(string key, string value, CancellationToken ct) => Put(key, value, DateTimeOffset.MaxValue);

    public Task SetAsync(string key, string value, TimeSpan lifetime, CancellationToken ct) => Put(key, value, time.GetUtcNow() + lifetime);

    public Task RemoveAsync(string key, CancellationToken ct)
    {
        lock (_entries)
        {
            _entries.Remove(key);
        }

        return Task.CompletedTask;
    }

    public Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan lifetime, CancellationToken ct)
    {
        // The look and the write share one lock, so two claims cannot both win.
        lock (_entries)
        {
            if (Find(key) is not null)
            {
                return Task.FromResult(false);
            }

            _entries[key] = (value, time.GetUtcNow() + lifetime);
            return Task.FromResult(true);
        }
    }

    private Task Put(string key, string value, DateTimeOffset expires)
    {
        lock (_entries)
        {
            _entries[key] = (value, expires);
        }

        return Task.CompletedTask;
    }

    // Called under the lock; an entry past its lifetime is dropped when it is met.
    private string? Find(string key)
    {
        if (!_entries.TryGetValue(key, out var entry))
        {
            return null;
        }

        if (entry.Expires > time.GetUtcNow())
        {
            return entry.Value;
        }

        _entries.Remove(key);
        return null;
    }
}
