using Hostpanel.Sdk.Plugins.Notifications;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Twilio.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Twilio.Domain;
using Renrelia.Hostpanel.Plugins.Twilio.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Twilio.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Twilio.Application;

/// <summary>
/// Turns a notification into one or more Twilio SMS sends and reports each recipient's outcome. It knows
/// nothing about HTTP beyond <see cref="ITwilioApi"/>, so the whole branching logic is testable without a
/// network.
///
/// <para>
/// The host delivers an event at least once; it does not record that a plugin accepted it. So the marker
/// that makes a redelivery send nothing again is stored by this plugin, per event and recipient, and
/// written only once Twilio itself has accepted or refused the message. A crash in between leaves the
/// marker absent, so the next delivery tries the same number again rather than dropping it.
/// </para>
/// <para>
/// Retries inside a delivery happen only for a retryable failure and for a bounded number of attempts.
/// Twilio Messaging carries no caller's idempotency key, so a lost marker may mean a recipient is texted
/// twice.
/// </para>
/// </summary>
public sealed class TwilioNotifier
{
    /// <summary>What the "send a test message" action sends, so a delivered text is recognizable.</summary>
    public const string TestMessage = "Hostpanel test message: Twilio SMS notifications are set up.";

    /// <summary>
    /// Names the operation in the Uncertain failure raised when a send is cancelled in flight.
    /// </summary>
    private const string SendOperation = "send message";

    /// <summary>How long a claim on one recipient holds before another run may take it.</summary>
    private static readonly TimeSpan LockLifetime = TimeSpan.FromMinutes(5);

    /// <summary>How long a sent message is remembered: long past any realistic return of a delivery, so a
    /// late redelivery is recognized rather than repeated.</summary>
    private static readonly TimeSpan MarkerLifetime = TimeSpan.FromDays(7);

    /// <summary>Stored once Twilio has accepted the message for one recipient; the rest is its Message SID.</summary>
    private const string SentMarker = "sent:";

    // Stored once Twilio has refused the recipient for good; the rest is the failure reason.
    private const string FailedMarker = "failed:";

    private readonly ITwilioApi _api;
    private readonly NotificationOptions _options;
    private readonly IReadOnlyList<string> _secrets;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    public TwilioNotifier(ITwilioApi api, NotificationOptions options, IReadOnlyList<string> secrets, TimeProvider time, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(secrets);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(logger);

        _api = api;
        _options = options;
        _secrets = secrets;
        _time = time;
        _logger = logger;
    }

    public async Task<NotificationDeliveryResult> DeliverAsync(NotificationMessage message, IPluginStore store, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(store);

        DeliveryPlan plan = DeliveryPlan.Of(message, _options);

        // "Skipped" means delivered to nobody: the host records it and stops asking.
        if (plan.SkipReason is { } whyNobody)
        {
            return NotificationDeliveryResult.Skipped(whyNobody);
        }

        // Operators get the admin link by default; clients get only the text.
        bool operatorCopy = message.Audience == NotificationAudience.Operator;

        // Rendered once and shared by every recipient. Clean runs on the rendered result, so the
        // event text and link pass through it as well.
        string body = MessageSafety.Clean(
            MessageTemplate.Render(
                operatorCopy ? _options.OperatorTemplate : _options.ClientTemplate,
                operatorCopy ? MessageTemplate.DefaultOperator : MessageTemplate.DefaultClient,
                message.Text,
                message.Reference,
                message.AdminUrl?.AbsoluteUri),
            _secrets);

        var reports = new List<DeliveryReport>(plan.Numbers.Count);
        // Recipients are sent one after another. A store fault for one becomes a RetryLater report
        // and the loop goes on; a cancellation ends the whole delivery.
        foreach (string recipient in plan.Numbers)
        {
            reports.Add(await DeliverSafelyAsync(message.EventId, recipient, body, store, ct));
        }

        return DeliveryResults.Combine(reports);
    }

    /// <summary>
    /// Sends one test message, for the "send a test message" action. Unlike the notification path this does
    /// not consult the event settings and is not idempotent: pressing the button again sends again.
    /// </summary>
    public Task<SentMessage> SendTestAsync(string to, CancellationToken ct)
        => PhoneNumbers.IsE164(to)
            ? SendWithBackoffAsync(to, MessageSafety.Clean(TestMessage, _secrets), ct)
            : throw new ArgumentException("The test number is not an E.164 number.", nameof(to));

    /// <summary>
    /// One recipient, with a store fault turned into a retryable report: a busy store is not a reason to
    /// lose a message. Only the failure's type name is logged.
    /// </summary>
    private async Task<DeliveryReport> DeliverSafelyAsync(string eventId, string recipient, string body, IPluginStore store, CancellationToken ct)
    {
        try
        {
            return await DeliverAsync(eventId, recipient, body, store, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("Twilio: event {EventId} could not be delivered to a recipient ({Failure}); the host delivers it again", eventId, ex.GetType().Name);
            return new(DeliveryOutcome.RetryLater, Reason: FailureReasons.StoreUnavailable);
        }
    }

    private async Task<DeliveryReport> DeliverAsync(string eventId, string recipient, string body, IPluginStore store, CancellationToken ct)
    {
        // Keyed per event and recipient, so a redelivery after a partial success sends only to the
        // recipients still missing a marker.
        string doneKey = DeliveryKeys.Done(eventId, recipient);

        // Known delivered: nothing is sent, which is what makes the host's redelivery harmless.
        if (await store.GetAsync(doneKey, ct) is { } recorded)
        {
            return ReportOf(recorded);
        }

        string lockKey = DeliveryKeys.Lock(eventId, recipient);
        if (!await ClaimAsync(store, lockKey, ct))
        {
            // Another run holds this recipient; the host delivers again later.
            return new(DeliveryOutcome.RetryLater, Reason: FailureReasons.DeliveryInProgress);
        }

        try
        {
            // Re-read inside the lock, so the first of two racing runs to be here is the one that sends.
            if (await store.GetAsync(doneKey, ct) is { } recordedUnderLock)
            {
                return ReportOf(recordedUnderLock);
            }

            return await SendAndSettleAsync(eventId, recipient, body, store, doneKey, ct);
        }
        finally
        {
            // CancellationToken.None so a cancelled delivery still releases its claim; otherwise
            // the recipient stays claimed, on an advanced store for up to LockLifetime.
            await store.RemoveAsync(lockKey, CancellationToken.None);
        }
    }

    /// <summary>
    /// Sends and records the outcome; the marker is written only once Twilio has either accepted the
    /// message or refused this recipient for good.
    /// </summary>
    private async Task<DeliveryReport> SendAndSettleAsync(string eventId, string recipient, string body, IPluginStore store, string doneKey, CancellationToken ct)
    {
        try
        {
            SentMessage sent = await SendWithBackoffAsync(recipient, body, ct);
            // The marker follows Twilio's acceptance; if this write fails the send still counts as
            // Delivered.
            await RememberQuietlyAsync(store, doneKey, SentMarker + sent.Sid);

            _logger.LogInformation("Twilio accepted message {MessageSid} of event {EventId}", sent.Sid, eventId);
            return new(DeliveryOutcome.Delivered, MessageSid: sent.Sid);
        }
        catch (TwilioApiException ex) when (ex.IsRetryable)
        {
            // Busy or down: no marker, so the next delivery tries this recipient again.
            _logger.LogWarning("Twilio is busy ({Failure}); event {EventId} is left to the host's next delivery", ex.Kind, eventId);
            // Twilio's Retry-After, when given, is passed on so the host can wait that long before
            // delivering again.
            return new(DeliveryOutcome.RetryLater, RetryAfter: ex.RetryAfter, Reason: FailureReasons.Of(ex));
        }
        catch (TwilioApiException ex)
        {
            // Twilio refused this recipient: the same request will be refused again, so retrying changes
            // nothing.
            string reason = FailureReasons.Of(ex);
            // Recorded so a redelivery reports Failed from the store without asking Twilio again.
            await RememberQuietlyAsync(store, doneKey, FailedMarker + reason);

            _logger.LogError("Twilio: event {EventId} failed and is not retried: {Failure}", eventId, ex.Message);
            return new(DeliveryOutcome.Failed, Reason: reason);
        }
    }

    /// <summary>
    /// Anything not starting with "failed:", a "sent:" marker included, reads as AlreadyDone. A
    /// stored reason the host would not accept falls back to "failed".
    /// </summary>
    private static DeliveryReport ReportOf(string marker)
        => marker.StartsWith(FailedMarker, StringComparison.Ordinal)
            ? new DeliveryReport(
                DeliveryOutcome.Failed,
                Reason: NotificationDeliveryResult.IsValidReason(marker[FailedMarker.Length..]) ? marker[FailedMarker.Length..] : "failed")
            : new(DeliveryOutcome.AlreadyDone);

    private async Task<SentMessage> SendWithBackoffAsync(string to, string body, CancellationToken ct)
    {
        int attempt = 1;
        while (true)
        {
            try
            {
                return await SendOnceAsync(to, body, ct);
            }
            catch (TwilioApiException ex) when (ex.IsRetryable && attempt < RetryDelays.MaxSendAttempts && RetryDelays.Before(attempt, ex.RetryAfter) is { } delay)
            {
                // Wait, then try again. The recipient's number and the body are not logged.
                _logger.LogInformation("Twilio is busy ({Failure}); attempt {Attempt} waits {Delay}", ex.Kind, attempt + 1, delay);
                // The wait runs on the injected TimeProvider; cancelling during it throws
                // OperationCanceledException, which is not turned into Uncertain.
                await Task.Delay(delay, _time, ct);
            }

            attempt++;
        }
    }

    /// <remarks>
    /// A send cancelled while in flight may still have reached Twilio, so it is reported as
    /// <see cref="TwilioFailureKind.Uncertain"/> rather than as a plain cancellation.
    /// </remarks>
    private async Task<SentMessage> SendOnceAsync(string to, string body, CancellationToken ct)
    {
        try
        {
            return await _api.SendMessageAsync(to, body, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw new TwilioApiException(SendOperation, TwilioFailureKind.Uncertain);
        }
    }

    /// <summary>
    /// An atomic claim when the store offers one; otherwise a read then a write.
    /// </summary>
    private static async Task<bool> ClaimAsync(IPluginStore store, string key, CancellationToken ct)
    {
        if (store is IPluginStoreAdvanced advanced)
        {
            // The value only marks presence; the claim lapses by itself after LockLifetime.
            return await advanced.SetIfAbsentAsync(key, "1", LockLifetime, ct);
        }

        if (await store.GetAsync(key, ct) is not null)
        {
            return false;
        }

        // Unlike SetIfAbsentAsync, this claim carries no lifetime and lasts until the finally
        // block in DeliverAsync removes it.
        await store.SetAsync(key, "1", ct);
        return true;
    }

    /// <summary>
    /// Writes the marker, with the write's fault kept inside: the message is already accepted or already
    /// refused — only the bookkeeping failed, and a lost marker merely means a later redelivery may send
    /// this recipient again.
    /// </summary>
    private async Task RememberQuietlyAsync(IPluginStore store, string key, string value)
    {
        try
        {
            if (store is IPluginStoreAdvanced advanced)
            {
                // On an advanced store the marker expires after MarkerLifetime; a plain store
                // keeps it without a lifetime.
                await advanced.SetAsync(key, value, MarkerLifetime, CancellationToken.None);
            }
            else
            {
                await store.SetAsync(key, value, CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            // Swallowed on purpose: the caller still reports the Delivered or Failed outcome
            // Twilio gave.
            _logger.LogError("Twilio could not record a sent message ({Failure}); a redelivery may send it again", ex.GetType().Name);
        }
    }
}
