/*
 * Immutable holder for the credentials, the chosen sender and the optional status callback
 * address. The settings reader validates the values before it builds one, and the API client reads
 * it on every request.
 */
namespace Renrelia.Hostpanel.Plugins.Twilio.Infrastructure.Configuration;

// Assembled from the plugin's own settings.
public sealed class TwilioClientOptions
{
    public TwilioClientOptions(string accountSid, string authToken, string? fromNumber, string? messagingServiceSid, Uri? statusCallbackUrl)
    {
        AccountSid = accountSid;
        AuthToken = authToken;
        FromNumber = fromNumber;
        MessagingServiceSid = messagingServiceSid;
        StatusCallbackUrl = statusCallbackUrl;
    }

    public string AccountSid { get; }

    public string AuthToken { get; }

    public string? FromNumber { get; }

    public string? MessagingServiceSid { get; }

    public Uri? StatusCallbackUrl { get; }
}
