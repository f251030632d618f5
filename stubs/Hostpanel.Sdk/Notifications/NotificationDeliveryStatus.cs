// Stands in for the Hostpanel plugin SDK, which no registry serves: only what the Twilio plugin calls.
namespace Hostpanel.Sdk.Plugins.Notifications;

/// <summary>Which of the four results a delivery gave.</summary>
public enum NotificationDeliveryStatus
{
    Delivered,
    Skipped,
    RetryLater,
    Failed,
}
