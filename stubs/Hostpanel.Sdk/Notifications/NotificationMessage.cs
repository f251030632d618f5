// Stands in for the Hostpanel plugin SDK, which no registry serves: only what the Twilio plugin calls.
namespace Hostpanel.Sdk.Plugins.Notifications;

/// <summary>One notification event; the host delivers the same EventId again until it has a final result.</summary>
public sealed record NotificationMessage(
    string EventId,
    NotificationAudience Audience,
    NotificationRecipient? Recipient,
    string Text,
    string? Reference,
    Uri? AdminUrl);
