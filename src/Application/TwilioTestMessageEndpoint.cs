using System.Net;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Twilio.Domain;
using Renrelia.Hostpanel.Plugins.Twilio.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Twilio.Domain.Exceptions;
namespace Renrelia.Hostpanel.Plugins.Twilio.Application;

/// <summary>
/// <c>POST /test</c>: the "send a test message" action on the admin screen.
///
/// <para>
/// The endpoint reads one optional JSON member, <c>to</c>, and refuses anything that is not an E.164
/// number before Twilio is ever asked. With no <c>to</c> — no body at all, or one without it — it sends
/// to the first configured operator number, so that pressing the button once is a complete check. A busy
/// Twilio is a 503 the caller may ask again about; any other Twilio failure is a 502.
/// </para>
/// </summary>
public sealed class TwilioTestMessageEndpoint(TwilioNotifier notifier, string? defaultRecipient)
{
    private const string ToMember = "to";
    private readonly TwilioNotifier _notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
    private readonly string? _defaultRecipient = defaultRecipient;

    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        string? to;
        try
        {
            // An explicit "to" wins; a missing body, a missing member and a JSON null all fall
            // back to the first operator number.
            to = RecipientOf(call.Body) ?? _defaultRecipient;
        }
        catch (JsonException)
        {
            // Malformed JSON reaches here as well, since JsonDocument.Parse throws a JsonException
            // for it.
            return PluginReply.Problem((int)HttpStatusCode.BadRequest, "invalid_body", "The body is not a JSON object.");
        }

        // Also the answer when no "to" was given and no operator number is configured.
        if (to is null || !PhoneNumbers.IsE164(to))
        {
            return PluginReply.Problem((int)HttpStatusCode.BadRequest, "invalid_number", "Give an E.164 number, for example +15005550006.");
        }

        SentMessage sent;
        try
        {
            sent = await _notifier.SendTestAsync(to, ct);
        }
        catch (TwilioApiException ex) when (ex.Kind is TwilioFailureKind.RateLimited or TwilioFailureKind.Unavailable)
        {
            return PluginReply.Problem((int)HttpStatusCode.ServiceUnavailable, "twilio_busy", ex.Message);
        }
        catch (TwilioApiException ex)
        {
            // Missing, wrong or disabled credentials, a number Twilio will not text, or an outcome that is
            // unknown — none is a fault of this server, so none is a 5xx of its own.
            return PluginReply.Problem((int)HttpStatusCode.BadGateway, "twilio_refused", ex.Message);
        }

        // The recipient is not echoed in full. The Message SID lets a failed callback be found later.
        return PluginReply.Json(new
        {
            sent = true,
            messageSid = sent.Sid,
            status = sent.Status,
            to = PhoneNumbers.Mask(to),
        });
    }

    /// <summary>A body that is not JSON, or one that is not an object, is the caller's mistake; an empty
    /// body and a body without <c>to</c> both mean "the configured number".</summary>
    private static string? RecipientOf(ReadOnlyMemory<byte> body)
    {
        if (body.IsEmpty)
        {
            return null;
        }

        using JsonDocument document = JsonDocument.Parse(body);
        // An array, string or number at the root is answered with the same 400 as malformed JSON.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("The body is not an object.");
        }

        if (!document.RootElement.TryGetProperty(ToMember, out JsonElement to) || to.ValueKind is JsonValueKind.Null)
        {
            return null;
        }

        if (to.ValueKind is not JsonValueKind.String)
        {
            // A number given as a JSON number, such as 15005550006 without quotes, is refused
            // rather than converted.
            throw new JsonException("The number is not text.");
        }

        return to.GetString();
    }
}
