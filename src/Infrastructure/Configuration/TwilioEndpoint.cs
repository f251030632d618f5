/*
 * Fixed Twilio API addresses and limits: a 30-second timeout, a 64 KiB cap on replies, and the
 * URIs for an account's messages and for the account itself.
 */
namespace Renrelia.Hostpanel.Plugins.Twilio.Infrastructure.Configuration;

public static class TwilioEndpoint
{
    public static readonly Uri BaseAddress = new("https://api.twilio.com/");

    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public const int MaxAnswerBytes = 64 * 1024;

    public static Uri Messages(string accountSid) => new(BaseAddress, $"2010-04-01/Accounts/{accountSid}/Messages.json");

    public static Uri Account(string accountSid) => new(BaseAddress, $"2010-04-01/Accounts/{accountSid}.json");
}
