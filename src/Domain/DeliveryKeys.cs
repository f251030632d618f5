/*
 * Builds storage keys for delivery bookkeeping: the done and lock keys share one hash of event id
 * and recipient, and the status key uses the message SID as it is.
 */
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Twilio.Domain;

// One key per event and recipient, so the outcome can be recognised per recipient.
public static class DeliveryKeys
{
    private const int HashLength = 40;

    public static string Done(string eventId, string recipient) => $"done:{Hash(eventId, recipient)}";

    public static string Lock(string eventId, string recipient) => $"lock:{Hash(eventId, recipient)}";

    public static string Status(string messageSid) => $"status:{messageSid}";

    private static string Hash(string eventId, string recipient)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes($"{eventId}\n{recipient}"));
        // Hashes the event id, a newline and then the recipient, and keeps the first 40 characters
        // of the lowercase 64-digit hex digest.
        return Convert.ToHexString(digest).ToLowerInvariant()[..HashLength];
    }
}
