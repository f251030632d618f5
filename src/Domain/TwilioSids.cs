/*
 * Checks the shape of Twilio identifiers: a two-letter prefix followed by exactly 32 hex digits of
 * either case. The prefix is AC for accounts, MG for messaging services, and SM or MM for
 * messages.
 */
using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.Twilio.Domain;

public static class TwilioSids
{
    private static readonly Regex Account = new(@"^AC[0-9a-fA-F]{32}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    private static readonly Regex MessagingService = new(@"^MG[0-9a-fA-F]{32}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    private static readonly Regex Message = new(@"^(SM|MM)[0-9a-fA-F]{32}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Null returns false rather than throwing.
    /// </summary>
    public static bool IsAccountSid(string? value) => value is not null && Account.IsMatch(value);

    public static bool IsMessagingServiceSid(string? value) => value is not null && MessagingService.IsMatch(value);

    public static bool IsMessageSid(string? value) => value is not null && Message.IsMatch(value);
}
