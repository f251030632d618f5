using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.Twilio.Domain;

public static class PhoneNumbers
{
    private const int VisibleHead = 2;

    private const int VisibleTail = 2;

    private const char MaskCharacter = '*';

    private const string InvalidPlaceholder = "(invalid number)";

    private static readonly char[] ListSeparators = [',', ';', ' ', '\n', '\r', '\t'];

    /// <summary>
    /// Requires a plus, a non-zero first digit and 2 to 15 digits in all. \z rejects a trailing
    /// newline.
    /// </summary>
    private static readonly Regex E164 = new(@"^\+[1-9][0-9]{1,14}\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>True when the value is an E.164 number.</summary>
    public static bool IsE164(string? value) => value is not null && E164.IsMatch(value);

    /// <summary>
    /// A number for an administrator to see: an invalid value is withheld outright, and a valid one keeps only its
    /// country prefix and last two digits, so a list can never leak a full number.
    /// </summary>
    public static string Mask(string? value)
    {
        if (value is null || !IsE164(value))
        {
            return InvalidPlaceholder;
        }

        var digits = value.Length - 1;
        // With four or fewer digits the kept head and tail would cover the whole number, so all of
        // it is starred: "+4412" gives "+****".
        if (digits <= VisibleHead + VisibleTail)
        {
            return "+" + new string(MaskCharacter, digits);
        }

        // "+15551234567" keeps "+15" and "67": "+15*******67".
        return string.Concat(value.AsSpan(0, VisibleHead + 1), new string(MaskCharacter, digits - VisibleHead - VisibleTail), value.AsSpan(value.Length - VisibleTail));
    }

    /// <summary>
    /// Parses a picker list. Duplicates collapse; any value that is not E.164 poisons the whole list, so a typo can
    /// never reach the SDK capability values, which drop unrecognized entries silently.
    /// </summary>
    public static bool TryParseList(string? text, out IReadOnlyList<string> numbers)
    {
        var parsed = new List<string>();
        // Null, empty or separator-only text parses to an empty list and returns true.
        var pieces = (text ?? string.Empty).Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries);

        foreach (var piece in pieces)
        {
            if (!IsE164(piece))
            {
                // On failure the output is always empty, never a partial list.
                numbers = [];
                return false;
            }

            // The first occurrence keeps its position.
            if (!parsed.Contains(piece, StringComparer.Ordinal))
            {
                parsed.Add(piece);
            }
        }

        numbers = parsed;
        return true;
    }
}
