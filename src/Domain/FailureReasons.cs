using System.Globalization;
using Renrelia.Hostpanel.Plugins.Twilio.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Twilio.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Twilio.Domain;

/// <summary>
/// These strings are the stored failure reasons, so changing a value leaves records already saved
/// under the old one unmatched.
/// </summary>
public static class FailureReasons
{
    /// <summary>Twilio throttled us out of the whole retry budget.</summary>
    public const string RateLimited = "rate_limited";

    public const string ServiceUnavailable = "service_unavailable";

    /// <summary>
    /// The outcome is unknown: whether Twilio acted cannot be determined from the answer we have.
    /// Never auto-cancel on this reason.
    /// </summary>
    public const string OutcomeUnknown = "outcome_unknown";

    /// <summary>
    /// Twilio acted on the request, but the answer could not be read. The recipient changed.
    /// Never auto-cancel on this reason either.
    /// </summary>
    public const string UnreadableAnswer = "unreadable_answer";

    /// <summary>A definitive Twilio refusal with no richer code of its own, e.g. a REST error without a code.</summary>
    public const string Refused = "refused";

    /// <summary>
    /// A send request with the same <see cref="DeliveryKeys.Lock"/> key is already running. No answer exists here.
    /// </summary>
    public const string DeliveryInProgress = "delivery_in_progress";

    public const string NotConfigured = "not_configured";

    public const string StoreUnavailable = "store_unavailable";

    /// <summary>
    /// A coded refusal becomes this prefix plus the code in invariant digits, e.g. error 21211
    /// gives "twilio_21211".
    /// </summary>
    private const string RefusalPrefix = "twilio_";

    /// <summary>The persisted reason for a failed delivery.</summary>
    public static string Of(TwilioApiException failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        // The guarded Refused arm must stay above the bare one, which would otherwise take every
        // refusal and drop the code.
        return failure.Kind switch
        {
            TwilioFailureKind.RateLimited => RateLimited,
            TwilioFailureKind.Unavailable => ServiceUnavailable,
            TwilioFailureKind.Uncertain => OutcomeUnknown,
            TwilioFailureKind.UnreadableAnswer => UnreadableAnswer,
            TwilioFailureKind.Refused when failure.ErrorCode is { } code => RefusalPrefix + code.ToString(CultureInfo.InvariantCulture),
            TwilioFailureKind.Refused => Refused,
            _ => throw new ArgumentOutOfRangeException(nameof(failure), failure.Kind, "Unknown failure kind."),
        };
    }
}
