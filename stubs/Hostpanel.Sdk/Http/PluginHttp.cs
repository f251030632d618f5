// Stands in for the Hostpanel plugin SDK, which no registry serves: only what the Twilio plugin calls.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>
/// Outbound HTTP for plugins: every exchange is bounded in time, counted on the TimeProvider, and a failure
/// of the exchange itself is a PluginHttpException. The caller's own cancellation passes through as it is.
/// </summary>
public sealed class PluginHttp(TimeProvider time)
{
    private readonly TimeProvider _time = time ?? throw new ArgumentNullException(nameof(time));

    /// <summary>Sends with only the headers read, so the body can be read within its own bound.</summary>
    public Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
        => WithinAsync(token => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token), timeout, ct);

    /// <summary>Refuses an answer that a redirect brought from another scheme, host or port.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri address)
    {
        Uri? final = response.RequestMessage?.RequestUri;
        if (final is null || Uri.Compare(final, address, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw new PluginHttpException($"The answer did not come from {address.GetLeftPart(UriPartial.Authority)}.");
        }
    }

    public Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
        => WithinAsync(token => ReadAsync(response, maxBytes, token), timeout, ct);

    private static async Task<byte[]> ReadAsync(HttpResponseMessage response, int maxBytes, CancellationToken ct)
    {
        await using Stream body = await response.Content.ReadAsStreamAsync(ct);
        using var read = new MemoryStream();
        byte[] buffer = new byte[8192];
        int count;
        while ((count = await body.ReadAsync(buffer, ct)) > 0)
        {
            if (read.Length + count > maxBytes)
            {
                throw new PluginHttpException($"The answer is longer than {maxBytes} bytes.");
            }

            read.Write(buffer, 0, count);
        }

        return read.ToArray();
    }

    private async Task<T> WithinAsync<T>(Func<CancellationToken, Task<T>> exchange, TimeSpan timeout, CancellationToken ct)
    {
        using var deadline = new CancellationTokenSource(timeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);
        try
        {
            return await exchange(linked.Token);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException($"No answer within {timeout}.", ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new PluginHttpException("The exchange failed in transport.", ex);
        }
    }
}
