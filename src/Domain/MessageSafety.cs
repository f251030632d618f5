/*
 * Scrubs a body in three ordered passes: supplied secrets are replaced by the redaction marker,
 * Luhn-valid digit runs are redacted, and the result is cut to 1600 characters.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.Twilio.Domain;

public static class MessageSafety
{
    /// <summary>The longest body an SMS may carry once rendered.</summary>
    public const int MaxBodyLength = 1600;

    public const string Redacted = "[redacted]";

    private const int MinSecretLength = 8;

    private const int MinCardDigits = 13;

    private const int MaxCardDigits = 19;

    /// <summary>
    /// Removes every supplied secret from an operator-authored body. The traces surface an outcome to an
    /// administrator, so a secret must never reach them.
    /// </summary>
    public static string Clean(string body, IEnumerable<string> secrets)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(secrets);

        var cleaned = body;
        foreach (var secret in secrets)
        {
            // Null secrets and secrets under eight characters are skipped.
            if (secret is { Length: >= MinSecretLength })
            {
                cleaned = cleaned.Replace(secret, Redacted, StringComparison.Ordinal);
            }
        }

        cleaned = DigitRun.Replace(cleaned, match => IsCardNumber(match.Value) ? Redacted : match.Value);

        // Truncation comes last, so a marker inserted near the end may itself be cut.
        return cleaned.Length <= MaxBodyLength ? cleaned : cleaned[..MaxBodyLength];
    }

    /// <summary>
    /// Matches 13 to 19 digits, each optionally preceded by one space or hyphen and not touching
    /// other digits. If the match takes longer than 200 ms it throws instead of running on.
    /// </summary>
    private static readonly Regex DigitRun = new(
        @"(?<![0-9])[0-9](?:[ -]?[0-9]){12,18}(?![0-9])",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200));

    private static bool IsCardNumber(string run)
    {
        var builder = new StringBuilder(run.Length);
        foreach (var digit in run)
        {
            if (char.IsAsciiDigit(digit))
            {
                builder.Append(digit);
            }
        }

        if (builder.Length is < MinCardDigits or > MaxCardDigits)
        {
            return false;
        }

        var sum = 0;
        var doubled = false;
        // Luhn check from the rightmost digit doubles every second digit, subtracting 9 above 9.
        // For example, 4242424242424242 sums to 80 and is redacted.
        for (var i = builder.Length - 1; i >= 0; i--)
        {
            var digit = builder[i] - '0';
            if (doubled)
            {
                digit *= 2;
                if (digit > 9)
                {
                    digit -= 9;
                }
            }

            sum += digit;
            doubled = !doubled;
        }

        return sum % 10 == 0;
    }
}
