using Hostpanel.Sdk.Plugins.Notifications;

namespace Renrelia.Hostpanel.Plugins.Twilio.Domain;

/// <summary>
/// Which numbers a message goes to, or why it goes nowhere. Computed once, from
/// the notification and the options this pass uses, before anything is marked or sent;
/// when <see cref="Numbers"/> is empty, <see cref="SkipReason"/> says why.
/// </summary>
public sealed record DeliveryPlan(IReadOnlyList<string> Numbers, string? SkipReason)
{
    public const string AudienceNotSupported = "audience_not_supported";
    public const string NoRecipient = "no_recipient";

    public static DeliveryPlan Of(NotificationMessage message, NotificationOptions options)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(options);

        // Any audience other than Operator and Client is declined as not supported.
        return message.Audience switch
        {
            NotificationAudience.Operator =>
                options.OperatorNumbers.Count == 0
                    ? Skip(NoRecipient)
                    : new DeliveryPlan(options.OperatorNumbers, null),
            NotificationAudience.Client => ForClient(message, options),
            _ => Skip(AudienceNotSupported),
        };
    }

    private static DeliveryPlan ForClient(NotificationMessage message, NotificationOptions options)
    {
        // Client messages are only sent when switched on.
        if (!options.NotifyClients)
        {
            // Switched off reads as not supported, not as a missing recipient.
            return Skip(AudienceNotSupported);
        }

        var recipient = message.Recipient;
        if (recipient is null)
        {
            return Skip(NoRecipient);
        }

        // Only a phone number recipient can be reached; any other kind is declined.
        if (recipient.Kind != NotificationRecipientKind.PhoneNumber)
        {
            return Skip(AudienceNotSupported);
        }

        // A phone recipient with a malformed number counts as unreachable, not as unsupported.
        if (!PhoneNumbers.IsE164(recipient.Address))
        {
            return Skip(NoRecipient);
        }

        return new DeliveryPlan([recipient.Address], null);
    }

    /// <summary>
    /// Empty Numbers always comes with a reason.
    /// </summary>
    private static DeliveryPlan Skip(string reason) => new([], reason);
}
