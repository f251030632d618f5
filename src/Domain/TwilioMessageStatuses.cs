/*
 * Recognizes Twilio message statuses by exact, case-sensitive lookup in a fixed set of thirteen
 * values, and null or any other spelling returns false.
 */
namespace Renrelia.Hostpanel.Plugins.Twilio.Domain;

public static class TwilioMessageStatuses
{
    /// <summary>
    /// The ordinal comparer means "Sent" is not known.
    /// </summary>
    private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
    {
        "accepted",
        "scheduled",
        "canceled",
        "queued",
        "sending",
        "sent",
        "failed",
        "delivered",
        "undelivered",
        "receiving",
        "received",
        "read",
        "partially_delivered",
    };

    /// <summary>True when the status belongs to Twilio's documented set.</summary>
    public static bool IsKnown(string? status) => status is not null && Known.Contains(status);
}
