namespace Renrelia.Hostpanel.Plugins.Twilio.Domain.Enums;

/// <summary>Why a Twilio call failed; only RateLimited and Unavailable are retried.</summary>
public enum TwilioFailureKind
{
    /// <summary>HTTP 429.</summary>
    RateLimited,

    /// <summary>HTTP 503.</summary>
    Unavailable,

    /// <summary>No answer, or one that leaves open whether Twilio acted.</summary>
    Uncertain,

    /// <summary>A success answer that could not be read.</summary>
    UnreadableAnswer,

    /// <summary>Any other 4xx: the same request is refused again.</summary>
    Refused,
}
