using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.Twilio.Domain;

public static class MessageTemplate
{
    public const string TextToken = "{text}";
    public const string NumberToken = "{number}";
    public const string LinkToken = "{link}";

    /// <summary>Operator notices: the operator's body, then the page it acts on.</summary>
    public const string DefaultOperator = $"{TextToken} {LinkToken}";

    /// <summary>Client notices: the operator's body alone. Only registered, verified clients are ever sent to.</summary>
    public const string DefaultClient = TextToken;

    /// <summary>
    /// Tokens match only in lowercase, so "{Text}" stays literal.
    /// </summary>
    private static readonly Regex Token = new(@"\{(?:text|number|link)\}", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Renders a template: every token is replaced with its value and the surrounding spaces are removed, so a
    /// missing link leaves no dangling separator. A template with no usable result falls back to the raw body.
    /// </summary>
    public static string Render(string? template, string fallback, string text, string? number, string? link)
    {
        ArgumentNullException.ThrowIfNull(fallback);
        ArgumentNullException.ThrowIfNull(text);

        // A blank or whitespace template uses the fallback.
        var source = string.IsNullOrWhiteSpace(template) ? fallback : template!;

        // Only the source is scanned, so a value that contains "{link}" is inserted as is and
        // never expanded. Trim affects only the ends: the default with no link renders "body " and
        // becomes "body", but inner spaces stay.
        var rendered = Token.Replace(
            source,
            match => ValueOf(match.Value, text, number, link)).Trim();

        // E.g. "{link}" with no link renders empty and falls back to the bare text.
        return rendered.Length == 0 ? text : rendered;
    }

    private static string ValueOf(string token, string text, string? number, string? link) => token switch
    {
        TextToken => text,
        NumberToken => number ?? string.Empty,
        LinkToken => link ?? string.Empty,

        // The pattern admits nothing else, so reaching this means the pattern and the switch disagree.
        _ => throw new InvalidOperationException("The pattern matched a token the template does not define."),
    };
}
