/*
 * Wraps a failed Twilio call in an exception that keeps the operation, failure kind, HTTP status,
 * Twilio error code and retry hint. The message is built from those values before the base
 * constructor runs, and IsRetryable classifies the kind.
 */
using Renrelia.Hostpanel.Plugins.Twilio.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Twilio.Domain.Exceptions;

public sealed class TwilioApiException : Exception
{
    public TwilioApiException(
        string operation,
        TwilioFailureKind kind,
        int? httpStatus = null,
        int? errorCode = null,
        TimeSpan? retryAfter = null)
        : base(Describe(operation, kind, httpStatus, errorCode))
    {
        Operation = operation;
        Kind = kind;
        HttpStatus = httpStatus;
        ErrorCode = errorCode;
        RetryAfter = retryAfter;
    }

    public string Operation { get; }

    public TwilioFailureKind Kind { get; }

    public int? HttpStatus { get; }

    public int? ErrorCode { get; }

    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// Rate limiting and unavailability count as retryable, and every other kind returns false.
    /// </summary>
    public bool IsRetryable => Kind is TwilioFailureKind.RateLimited or TwilioFailureKind.Unavailable;

    private static string Describe(string operation, TwilioFailureKind kind, int? httpStatus, int? errorCode)
    {
        // A null status reads as "no answer". For example, "send" with RateLimited, status 429 and
        // no code gives "Twilio send failed (RateLimited, HTTP 429).".
        var http = httpStatus is null ? "no answer" : $"HTTP {httpStatus}";
        var code = errorCode is null ? string.Empty : $", Twilio error {errorCode}";

        return $"Twilio {operation} failed ({kind}, {http}{code}).";
    }
}
