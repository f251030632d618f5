using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Twilio.Domain;

public static class TwilioSignature
{
    public const string HeaderName = "X-Twilio-Signature";

    /// <summary>
    /// The signature Twilio makes for a POST: the full URL with the sorted key/value concatenation appended, then
    /// HMAC-SHA1 with the account token, Base64-encoded.
    /// </summary>
    public static string Compute(string url, IEnumerable<KeyValuePair<string, string>> parameters, string authToken)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrEmpty(authToken);

        var data = new StringBuilder(url);
        // Keys are sorted, then values, so repeated keys get a stable order. Any change in the
        // order or the joining changes the bytes and the signature.
        foreach (var (key, value) in parameters.OrderBy(static p => p.Key, StringComparer.Ordinal).ThenBy(static p => p.Value, StringComparer.Ordinal))
        {
            data.Append(key).Append(value);
        }

        var mac = HMACSHA1.HashData(Encoding.UTF8.GetBytes(authToken), Encoding.UTF8.GetBytes(data.ToString()));

        return Convert.ToBase64String(mac);
    }

    /// <summary>True when the header matches what the signer computes, compared without leaking timing.</summary>
    public static bool IsValid(
        string? header,
        string? url,
        IEnumerable<KeyValuePair<string, string>> parameters,
        string? authToken)
    {
        // A blank input returns false here instead of throwing from Compute.
        if (string.IsNullOrWhiteSpace(header) || string.IsNullOrWhiteSpace(url) || string.IsNullOrEmpty(authToken))
        {
            return false;
        }

        var expected = Encoding.UTF8.GetBytes(Compute(url, parameters, authToken));

        // FixedTimeEquals returns false on a length mismatch. Only the header is trimmed.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(header.Trim()), expected);
    }
}
