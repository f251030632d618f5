// Stands in for the Hostpanel plugin SDK, which no registry serves: only what the Twilio plugin calls.
namespace Hostpanel.Sdk.Plugins.Notifications;

public sealed record NotificationRecipient(NotificationRecipientKind Kind, string Address);
