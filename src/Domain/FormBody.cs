namespace Renrelia.Hostpanel.Plugins.Twilio.Domain;

public static class FormBody
{
    /// <summary>Splits a form body, decoding each part. A bare key is kept with an empty value.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Parse(ReadOnlySpan<byte> body)
    {
        var pairs = new List<KeyValuePair<string, string>>();
        // Invalid UTF-8 bytes become replacement characters rather than failing the parse.
        var text = System.Text.Encoding.UTF8.GetString(body);

        // Empty parts such as the gap in "a&&b" are skipped.
        foreach (var part in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first '=' splits, so "a=b=c" yields key "a" and value "b=c".
            var separator = part.IndexOf('=');
            var rawName = separator < 0 ? part : part[..separator];
            // "a" and "a=" both give an empty value and cannot be told apart.
            var rawValue = separator < 0 ? string.Empty : part[(separator + 1)..];

            // Repeated keys are all kept, in body order.
            pairs.Add(new KeyValuePair<string, string>(Decode(rawName), Decode(rawValue)));
        }

        return pairs;
    }

    /// <summary>The first value carried for a field, or <c>null</c> when it is absent.</summary>
    public static string? First(IEnumerable<KeyValuePair<string, string>> parameters, string name)
    {
        // Ordinal and case-sensitive; the earliest matching pair wins.
        foreach (var (key, value) in parameters)
        {
            if (string.Equals(key, name, StringComparison.Ordinal))
            {
                return value;
            }
        }

        return null;
    }

    // Twilio encodes a literal plus as %2B, never as '+', so the two replacements never conflict.
    private static string Decode(string component) => Uri.UnescapeDataString(component.Replace('+', ' '));
}
