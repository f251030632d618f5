// Stands in for the Hostpanel plugin SDK, which no registry serves: only what the Twilio plugin calls.
namespace Hostpanel.Sdk.Plugins.Notifications;

/// <summary>Called by the host for each notification event, at least once.</summary>
public interface INotificationChannelPlugin
{
    Task<NotificationDeliveryResult> DeliverAsync(NotificationMessage message, CancellationToken ct);
}
