/*
 * Reads plugin settings from the host configuration under integration:twilio:<key>, treats blank
 * values as absent and trims the rest. ReadClient validates the credentials and sender and builds
 * TwilioClientOptions from them. ReadNotifications parses the operator numbers, the client flag
 * and the templates. Both throw InvalidOperationException with a "Twilio:" prefix on bad values.
 * The account SID and auth token readers return the text without checking it.
 */
using Renrelia.Hostpanel.Plugins.Twilio.Domain;
using Microsoft.Extensions.Configuration;

namespace Renrelia.Hostpanel.Plugins.Twilio.Infrastructure.Configuration;

// Reads and checks the plugin's settings from the host configuration.
public sealed class TwilioSettingsReader
{
    private const string PluginId = "twilio";

    private readonly IConfiguration _configuration;

    public TwilioSettingsReader(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _configuration = configuration;
    }

    public TwilioClientOptions ReadClient()
    {
        // A missing SID and a malformed SID give the same message, so the message does not show
        // which check failed.
        var accountSid = Read(TwilioConfigKeys.AccountSid) ?? throw Invalid("The account SID is missing or is not AC followed by 32 hex digits.");
        if (!TwilioSids.IsAccountSid(accountSid))
        {
            throw Invalid("The account SID is missing or is not AC followed by 32 hex digits.");
        }

        var authToken = Read(TwilioConfigKeys.AuthToken);
        if (string.IsNullOrWhiteSpace(authToken))
        {
            throw Invalid("The auth token is missing.");
        }

        var messagingService = Read(TwilioConfigKeys.MessagingServiceSid);
        var fromNumber = Read(TwilioConfigKeys.FromNumber);
        // Each sender setting that is present gets a format check, even when both are set and only
        // one will be used.
        if (messagingService is not null && !TwilioSids.IsMessagingServiceSid(messagingService))
        {
            throw Invalid("The messaging service SID is not MG followed by 32 hex digits.");
        }

        if (fromNumber is not null && !PhoneNumbers.IsE164(fromNumber))
        {
            throw Invalid("The sender number is not an E.164 number.");
        }

        if (messagingService is null && fromNumber is null)
        {
            throw Invalid("Set a sender number or a messaging service SID.");
        }

        // A malformed callback address throws here, so ReadClient fails before any client options
        // are built.
        var callback = ReadCallbackUrl();

        // The request carries exactly one of the two; the messaging service wins over the sender number.
        return new TwilioClientOptions(accountSid, authToken, messagingService is null ? fromNumber : null, messagingService, callback);
    }

    public string? ReadAuthToken() => Read(TwilioConfigKeys.AuthToken);

    public string? ReadAccountSid() => Read(TwilioConfigKeys.AccountSid);

    // Null when the setting is missing or not a valid callback address.
    public string? ReadCallbackUrlText()
    {
        // Catches only the validation exception from ReadCallbackUrl, so a bad address becomes
        // null just like a missing one.
        try
        {
            return ReadCallbackUrl()?.AbsoluteUri;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    public NotificationOptions ReadNotifications()
    {
        // Any entry that cannot be parsed rejects the whole operator setting; the bad number is
        // not simply dropped.
        if (!PhoneNumbers.TryParseList(Read(TwilioConfigKeys.OperatorNumbers), out var operators))
        {
            throw Invalid("An operator number is not an E.164 number.");
        }

        // Client notifications stay off unless notify_clients parses as true, and templates stay
        // null when they are not set.
        return new NotificationOptions(
            operators,
            ReadFlag(TwilioConfigKeys.NotifyClients, false),
            Read(TwilioConfigKeys.OperatorTemplate),
            Read(TwilioConfigKeys.ClientTemplate));
    }

    private static InvalidOperationException Invalid(string message) => new($"Twilio: {message}");

    private Uri? ReadCallbackUrl()
    {
        var raw = Read(TwilioConfigKeys.StatusCallbackUrl);
        if (raw is null)
        {
            return null;
        }

        // Absolute and https only, with no user info, no fragment and no underscore in the host.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo.Length > 0
            || uri.Fragment.Length > 0
            || uri.Host.Contains('_', StringComparison.Ordinal))
        {
            throw Invalid("The status callback URL is not an https address without user info or an underscore in its host.");
        }

        return uri;
    }

    private bool ReadFlag(string key, bool defaultValue)
    {
        var raw = Read(key);
        if (raw is null)
        {
            return defaultValue;
        }

        // bool.TryParse accepts true or false in any letter case, so values such as 1 or yes throw
        // instead of being read as a flag.
        if (!bool.TryParse(raw, out var value))
        {
            throw Invalid($"The setting {key} is not true or false.");
        }

        return value;
    }

    private string? Read(string key)
    {
        // Reads the nested key integration:twilio:<key>, so for example auth_token is looked up as
        // integration:twilio:auth_token.
        var value = _configuration[$"integration:{PluginId}:{key}"];
        // Whitespace-only values count as unset, so callers only need to check for null.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
