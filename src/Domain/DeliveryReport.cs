using Renrelia.Hostpanel.Plugins.Twilio.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Twilio.Domain;

// What happened to one recipient.
public sealed record DeliveryReport(
    DeliveryOutcome Outcome,
    TimeSpan? RetryAfter = null,
    string? Reason = null,
    string? MessageSid = null);
