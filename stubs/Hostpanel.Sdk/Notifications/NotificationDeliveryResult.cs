// Stands in for the Hostpanel plugin SDK, which no registry serves: only what the Twilio plugin calls.
using System.Text.RegularExpressions;

namespace Hostpanel.Sdk.Plugins.Notifications;

/// <summary>A plugin's answer to one delivery; the host stops asking unless it is RetryLater.</summary>
public sealed partial class NotificationDeliveryResult
{
    private NotificationDeliveryResult(NotificationDeliveryStatus status, string? reason, TimeSpan? retryAfter)
    {
        // The host stores and shows reasons as codes, so anything else is refused here.
        if (reason is not null && !IsValidReason(reason))
        {
            throw new ArgumentException("A reason is 1 to 64 characters of a-z, 0-9 and '_'.", nameof(reason));
        }

        Status = status;
        Reason = reason;
        RetryAfter = retryAfter;
    }

    public NotificationDeliveryStatus Status { get; }

    public string? Reason { get; }

    public TimeSpan? RetryAfter { get; }

    public static NotificationDeliveryResult Delivered() => new(NotificationDeliveryStatus.Delivered, null, null);

    public static NotificationDeliveryResult Skipped(string reason) => new(NotificationDeliveryStatus.Skipped, reason ?? string.Empty, null);

    public static NotificationDeliveryResult RetryLater(TimeSpan? retryAfter = null, string? reason = null) => new(NotificationDeliveryStatus.RetryLater, reason, retryAfter);

    public static NotificationDeliveryResult Failed(string reason) => new(NotificationDeliveryStatus.Failed, reason ?? string.Empty, null);

    public static bool IsValidReason(string? reason) => reason is not null && ReasonPattern().IsMatch(reason);

    [GeneratedRegex(@"^[a-z0-9_]{1,64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ReasonPattern();
}
