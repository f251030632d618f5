namespace Renrelia.Hostpanel.Plugins.Twilio.Domain.Enums;

/// <summary>What happened to one recipient of a delivery; DeliveryResults folds these into the host's result.</summary>
public enum DeliveryOutcome
{
    Delivered,

    /// <summary>A marker from an earlier delivery says this recipient was already sent to.</summary>
    AlreadyDone,

    RetryLater,

    Failed,
}
