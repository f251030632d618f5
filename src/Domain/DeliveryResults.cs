/*
 * Merges per-recipient reports into one host result in a fixed order of precedence: an empty list
 * is skipped as no recipient, any retry-later wins next, then the first failure, and otherwise the
 * message counts as delivered.
 */
using Hostpanel.Sdk.Plugins.Notifications;
using Renrelia.Hostpanel.Plugins.Twilio.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Twilio.Domain;

// One retry-later out of several means the event comes back.
public static class DeliveryResults
{
    private const string UnspecifiedFailure = "failed";

    public static NotificationDeliveryResult Combine(IReadOnlyList<DeliveryReport> reports)
    {
        ArgumentNullException.ThrowIfNull(reports);

        if (reports.Count == 0)
        {
            return NotificationDeliveryResult.Skipped(DeliveryPlan.NoRecipient);
        }

        var retry = reports.Where(r => r.Outcome == DeliveryOutcome.RetryLater).ToList();

        if (retry.Count > 0)
        {
            // Takes the longest RetryAfter among the retrying reports, where Max skips nulls and
            // gives null only if all are null, and uses the first retrying report's reason.
            return NotificationDeliveryResult.RetryLater(retry.Max(r => r.RetryAfter), retry[0].Reason);
        }

        var failed = reports.FirstOrDefault(r => r.Outcome == DeliveryOutcome.Failed);
        if (failed is not null)
        {
            return NotificationDeliveryResult.Failed(failed.Reason ?? UnspecifiedFailure);
        }

        return NotificationDeliveryResult.Delivered();
    }
}
