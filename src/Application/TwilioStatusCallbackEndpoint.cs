using System.Net;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Twilio.Domain;
using Microsoft.Extensions.Logging;
namespace Renrelia.Hostpanel.Plugins.Twilio.Application;

/// <summary>
/// <c>POST /status</c>: the outside door Twilio's "Status callback URL" points at, checked by Twilio's
/// <c>X-Twilio-Signature</c> and the account SID it names.
///
/// <para>
/// A notification is sent over the API, Twilio says later whether it arrived, and this is where that is
/// heard. A callback whose signature or account does not check out gets a 403; everything else gets a
/// 200, including a message SID or status this plugin does not recognize, because Twilio retries a
/// callback that is refused.
/// </para>
/// </summary>
public sealed class TwilioStatusCallbackEndpoint(string? callbackUrl, string? authToken, string? accountSid, ILogger logger)
{
    private const string TextContentType = "text/plain; charset=utf-8";
    private readonly string? _callbackUrl = callbackUrl;
    private readonly string? _authToken = authToken;
    private readonly string? _accountSid = accountSid;
    private readonly ILogger _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    public PluginReply Handle(PluginCall call)
    {
        ArgumentNullException.ThrowIfNull(call);

        // The form is parsed before verifying because the signature covers the posted fields as
        // well as the callback URL.
        IReadOnlyList<KeyValuePair<string, string>> fields = FormBody.Parse(call.Body.Span);
        string? signature = SignatureOf(call);

        // The signature is checked first; then a configured SID must equal the callback's first
        // AccountSid field exactly, case included.
        if (!TwilioSignature.IsValid(signature, _callbackUrl, fields, _authToken)
            || string.IsNullOrEmpty(_accountSid)
            || !string.Equals(FormBody.First(fields, "AccountSid"), _accountSid, StringComparison.Ordinal))
        {
            _logger.LogWarning("Twilio: a status callback was refused because its signature or account did not verify");
            return Reply(HttpStatusCode.Forbidden);
        }

        string? messageSid = FormBody.First(fields, "MessageSid");
        string? status = FormBody.First(fields, "MessageStatus");
        if (!TwilioSids.IsMessageSid(messageSid) || !TwilioMessageStatuses.IsKnown(status))
        {
            // A 200 rather than an error, since a refused callback would only be sent again by
            // Twilio.
            return Reply(HttpStatusCode.OK);
        }

        if (status is "failed" or "undelivered")
        {
            // NumberStyles.None accepts digits only, with no sign or whitespace; a missing or
            // unparsable code is logged as null.
            int? providerCode = int.TryParse(FormBody.First(fields, "ErrorCode"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int errorCode) ? errorCode : null;
            _logger.LogWarning("Twilio reported message {MessageSid} as {Status} (Twilio error {ErrorCode})", messageSid, status, providerCode);
        }
        else
        {
            _logger.LogInformation("Twilio reported message {MessageSid} as {Status}", messageSid, status);
        }

        return Reply(HttpStatusCode.OK);
    }

    /// <summary>The one request header this plugin reads, case-insensitive, without assuming a host
    /// normalizes the name the way ASP.NET Core happens to.</summary>
    private static string? SignatureOf(PluginCall call)
    {
        foreach ((string name, IReadOnlyList<string> values) in call.Headers)
        {
            if (string.Equals(name, TwilioSignature.HeaderName, StringComparison.OrdinalIgnoreCase))
            {
                // When the header is repeated, only its first value is checked.
                return values.FirstOrDefault();
            }
        }

        return null;
    }

    private static PluginReply Reply(HttpStatusCode status)
        => PluginReply.Raw((int)status, ReadOnlyMemory<byte>.Empty, TextContentType);
}
