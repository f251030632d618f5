namespace Renrelia.Hostpanel.Plugins.Twilio.Domain;

public static class RetryDelays
{
    /// <summary>The most times one job will make a send request. Bounded regardless of what Twilio returns.</summary>
    public const int MaxSendAttempts = 3;

    public static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(1);

    public static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The wait before retry <paramref name="retry"/>, which must be at least 1. The wait doubles with each retry,
    /// starting at <see cref="InitialDelay"/> for the first and capped at <see cref="MaxDelay"/>.
    /// <paramref name="retryAfter"/> overrides the computed wait when Twilio names a longer one, but nothing
    /// overrides <see cref="MaxDelay"/>.
    /// </summary>
    /// <returns>
    /// The wait, or <c>null</c> when Twilio asks for longer than the whole delay cap, meaning the message stays
    /// queued rather than be sent late. A job never sleeps past the cap regardless of what it is given, so an
    /// oversized wait returns <c>null</c> instead of being clipped down to a value that would send late and wrongly.
    /// </returns>
    public static TimeSpan? Before(int retry, TimeSpan? retryAfter)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(retry, 1);

        // A null retryAfter fails this comparison and falls through to the computed wait.
        if (retryAfter > MaxDelay)
        {
            return null;
        }

        // The cap of 16 keeps the shift well inside the range of long, since a long shift uses
        // only the low six bits of its count. Retries 1, 2, 3 and 4 wait 1 s, 2 s, 4 s, then 5 s
        // instead of 8 s.
        var exponent = Math.Min(retry - 1, 16);
        var computed = TimeSpan.FromTicks(Math.Min(InitialDelay.Ticks << exponent, MaxDelay.Ticks));

        // A retryAfter of 3 s on retry 1 waits 3 s.
        return retryAfter is { } honoured && honoured > computed ? honoured : computed;
    }
}
