using System.Net;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.Twilio.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Twilio.Domain;
using Renrelia.Hostpanel.Plugins.Twilio.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Twilio.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Twilio.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Twilio.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.Twilio.Infrastructure;

// Raw HTTP against the Twilio API.
// Every reply is checked; a send which may or may not have reached Twilio is
// reported as uncertain, never as a confirmed loss.
internal sealed class TwilioApiClient : ITwilioApi
{
    private const string SendOperation = "send message";
    private const string AccountOperation = "read account";

    private readonly HttpClient _http;
    private readonly PluginHttp _pluginHttp;
    private readonly TwilioClientOptions _options;
    private readonly TimeProvider _time;

    public TwilioApiClient(HttpClient http, PluginHttp pluginHttp, TwilioClientOptions options, TimeProvider time)
    {
        _http = http;
        _pluginHttp = pluginHttp;
        _options = options;
        _time = time;
    }

    public async Task<SentMessage> SendMessageAsync(string to, string body, CancellationToken ct)
    {
        // The recipient never goes into a path; the address is fixed.
        List<KeyValuePair<string, string>> fields =
        [
            new("To", to),
            new("Body", body),
        ];

        // If both are set, only MessagingServiceSid is sent and FromNumber is left out.
        if (_options.MessagingServiceSid is not null)
        {
            fields.Add(new KeyValuePair<string, string>("MessagingServiceSid", _options.MessagingServiceSid));
        }
        else if (_options.FromNumber is not null)
        {
            fields.Add(new KeyValuePair<string, string>("From", _options.FromNumber));
        }

        if (_options.StatusCallbackUrl is not null)
        {
            // AbsoluteUri is the escaped absolute form of the address.
            fields.Add(new KeyValuePair<string, string>("StatusCallback", _options.StatusCallbackUrl.AbsoluteUri));
        }

        var address = TwilioEndpoint.Messages(_options.AccountSid);
        using var request = new HttpRequestMessage(HttpMethod.Post, address)
        {
            Content = new FormUrlEncodedContent(fields),
        };

        // The body has been handed over when this comes back; handing the body over is what
        // makes the send NOT safe to repeat.
        var answer = await SendAsync(request, address, SendOperation, ct);

        var wire = Read<TwilioMessageWire>(answer, SendOperation);
        // A success answer whose sid is not a message SID counts as unreadable, not as a confirmed
        // send.
        if (!TwilioSids.IsMessageSid(wire.Sid))
        {
            throw new TwilioApiException(SendOperation, TwilioFailureKind.UnreadableAnswer, 201, null);
        }

        // Sid has passed IsMessageSid above, so only a missing Status falls back to empty.
        return new SentMessage(wire.Sid ?? string.Empty, wire.Status ?? string.Empty);
    }

    public async Task<string> GetAccountStatusAsync(CancellationToken ct)
    {
        var address = TwilioEndpoint.Account(_options.AccountSid);
        using var request = new HttpRequestMessage(HttpMethod.Get, address);

        var answer = await SendAsync(request, address, AccountOperation, ct);
        var wire = Read<TwilioAccountWire>(answer, AccountOperation);
        return wire.Status ?? string.Empty;
    }

    /// <summary>
    /// Malformed JSON and a literal null body both become UnreadableAnswer, so callers see one
    /// failure kind.
    /// </summary>
    private static T Read<T>(byte[] answer, string operation)
        where T : class
    {
        try
        {
            var value = JsonSerializer.Deserialize<T>(answer);
            if (value is null)
            {
                throw new TwilioApiException(operation, TwilioFailureKind.UnreadableAnswer);
            }

            return value;
        }
        catch (JsonException)
        {
            throw new TwilioApiException(operation, TwilioFailureKind.UnreadableAnswer);
        }
    }

    // The error answer carries a documented code; null when it cannot be read.
    private static int? ErrorCodeOf(byte[] answer)
    {
        // An error body that is not JSON yields null rather than replacing the HTTP status
        // failure.
        try
        {
            return JsonSerializer.Deserialize<TwilioErrorWire>(answer)?.Code;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// 429 and 503 are matched before the 4xx range so they stay retryable. Every other status,
    /// such as 500 or a 3xx, is uncertain because the server may have acted on the request.
    /// </summary>
    private static TwilioFailureKind KindOf(HttpStatusCode status) => (int)status switch
    {
        429 => TwilioFailureKind.RateLimited,
        503 => TwilioFailureKind.Unavailable,
        >= 400 and < 500 => TwilioFailureKind.Refused,
        _ => TwilioFailureKind.Uncertain,
    };

    private async Task<byte[]> SendAsync(HttpRequestMessage request, Uri address, string operation, CancellationToken ct)
    {
        // The account SID is the basic-auth user name and the auth token the password, set at every call.
        var raw = $"{_options.AccountSid}:{_options.AuthToken}";
        var credential = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(raw));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credential);
        // Answers are parsed as JSON, so JSON is asked for.
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        try
        {
            using var response = await _pluginHttp.SendAsync(_http, request, TwilioEndpoint.Timeout, ct);

            PluginHttp.EnsureFinalHost(response, address);

            // Error answers are read too, capped the same way, so ErrorCodeOf can find the code.
            var answer = await _pluginHttp.ReadBoundedAsync(response, TwilioEndpoint.MaxAnswerBytes, TwilioEndpoint.Timeout, ct);

            if (response.IsSuccessStatusCode)
            {
                return answer;
            }

            // Retry-After is looked at only on a failed status.
            throw new TwilioApiException(operation, KindOf(response.StatusCode), (int)response.StatusCode, ErrorCodeOf(answer), RetryAfterOf(response));
        }
        catch (PluginHttpException)
        {
            // Transport failure / timeout: the request may have left this machine, the answer is unknown.
            throw new TwilioApiException(operation, TwilioFailureKind.Uncertain);
        }
    }

    // Nullable so a missing Retry-After stays null. The standard reading of TimeSpan.Zero is "retry immediately", which would loop on an outage.
    private TimeSpan? RetryAfterOf(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;

        if (retryAfter?.Delta is { } delay)
        {
            return delay;
        }

        if (retryAfter?.Date is { } date)
        {
            var remaining = date - _time.GetUtcNow();
            // A date already past gives zero, never a negative delay. A date 10 s ahead gives 10
            // s, and one 5 s behind gives zero.
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }

        return null;
    }
}
