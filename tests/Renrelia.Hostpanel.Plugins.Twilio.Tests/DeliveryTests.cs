/*
 * Tests how one notification delivery is planned, retried, remembered and reported, by driving
 * TwilioNotificationPlugin through a Harness whose fake Twilio answers requests and records them.
 * The store decides repeats: a lock key claims an event for one recipient, and a done key records
 * its outcome, so a second DeliverAsync for the same event can answer without sending.
 * DeliveryResults.Combine folds per-recipient outcomes into one host result and is tested on its
 * own. Every test counts the requests that reached Twilio, because a wrong count means a text was
 * sent twice or not at all.
 */
using System.Net;
using Hostpanel.Host;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Notifications;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Twilio.Application;
using Renrelia.Hostpanel.Plugins.Twilio.Domain;
using Renrelia.Hostpanel.Plugins.Twilio.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Twilio.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Twilio.Tests;

/// <summary>The rules and error paths that a delivery rests on.</summary>
public sealed class DeliveryTests
{
    [Fact]
    public void The_plan_names_why_a_message_goes_nowhere()
    {
        // The operator list is empty and client notices are on, so the operator case has nobody to
        // text and only the last change turns clients off.
        var options = new NotificationOptions([], NotifyClients: true, "", "");
        NotificationMessage Client(NotificationRecipient? recipient) => new("e", NotificationAudience.Client, recipient, "t", null, null);

        // NoRecipient comes from three cases: an operator message with no operators, a client with
        // no recipient, and a phone number not in plus form. AudienceNotSupported comes from an
        // email recipient, clients switched off, and an audience value outside the enum.
        Assert.Equal(DeliveryPlan.NoRecipient, DeliveryPlan.Of(Harness.ToOperators("e"), options).SkipReason);
        Assert.Equal(DeliveryPlan.NoRecipient, DeliveryPlan.Of(Client(null), options).SkipReason);
        Assert.Equal(DeliveryPlan.NoRecipient, DeliveryPlan.Of(Client(new(NotificationRecipientKind.PhoneNumber, "0044 7700")), options).SkipReason);
        Assert.Equal(DeliveryPlan.AudienceNotSupported, DeliveryPlan.Of(Client(new(NotificationRecipientKind.Email, "a@b.test")), options).SkipReason);
        Assert.Equal(DeliveryPlan.AudienceNotSupported, DeliveryPlan.Of(Client(new(NotificationRecipientKind.PhoneNumber, "+447700900123")), options with { NotifyClients = false }).SkipReason);
        Assert.Equal(DeliveryPlan.AudienceNotSupported, DeliveryPlan.Of(Harness.ToOperators("e") with { Audience = (NotificationAudience)9 }, options).SkipReason);
    }

    [Fact]
    public async Task A_busy_twilio_is_tried_three_times_with_backoff_then_left_to_the_host_with_its_retry_after()
    {
        // The first two requests get 503 and the third gets a 429 with Retry-After 3. The third
        // request is the last one, so the 429 goes to the host rather than being waited for.
        var harness = new Harness { Twilio = new(n => n < 3 ? FakeTwilio.Reply(HttpStatusCode.ServiceUnavailable, "{}") : FakeTwilio.Reply(HttpStatusCode.TooManyRequests, """{"code":20429}""", retryAfterSeconds: 3)) };
        harness.Settings[TwilioConfigKeys.OperatorNumbers] = Harness.FirstOperator;
        // This is passed as the plugin's time source, so backoff waits are recorded in Waits
        // instead of slept. Per RetryDelays they are 1 s, then 2 s.
        var time = new InstantBackoff();
        var plugin = new TwilioNotificationPlugin(harness.Configuration(), harness.Log, new HttpClient(harness.Twilio), time, harness.Store);

        NotificationDeliveryResult result = await plugin.DeliverAsync(Harness.ToOperators("evt-busy"), CancellationToken.None);

        Assert.Equal(3, harness.Twilio.Requests.Count);
        Assert.Equal([TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)], time.Waits);
        Assert.Equal(NotificationDeliveryStatus.RetryLater, result.Status);
        Assert.Equal(TimeSpan.FromSeconds(3), result.RetryAfter);
        Assert.Equal(FailureReasons.RateLimited, result.Reason);
    }

    [Fact]
    public async Task A_coded_refusal_fails_and_is_remembered_so_a_redelivery_sends_nothing()
    {
        // Error 21211 is reported as twilio_21211. The second call for the same event gets the
        // same failure from the store and sends no new request.
        var harness = new Harness { Twilio = new(_ => FakeTwilio.Reply(HttpStatusCode.BadRequest, """{"code":21211,"message":"Invalid 'To'"}""")) };
        harness.Settings[TwilioConfigKeys.OperatorNumbers] = Harness.FirstOperator;
        var plugin = harness.Plugin();

        NotificationDeliveryResult first = await plugin.DeliverAsync(Harness.ToOperators("evt-refused"), CancellationToken.None);
        NotificationDeliveryResult again = await plugin.DeliverAsync(Harness.ToOperators("evt-refused"), CancellationToken.None);

        Assert.Equal((NotificationDeliveryStatus.Failed, "twilio_21211"), (first.Status, first.Reason));
        Assert.Equal((NotificationDeliveryStatus.Failed, "twilio_21211"), (again.Status, again.Reason));
        Assert.Single(harness.Twilio.Requests);
    }

    /// <summary>
    /// A 201 that isn't JSON, a 201 whose sid is XX1 rather than an SM sid, and a 500 all leave
    /// open whether the text went out. Each fails after one request, so unlike a 503, a 500 is not
    /// retried.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Created, "not json", FailureReasons.UnreadableAnswer)]
    [InlineData(HttpStatusCode.Created, """{"sid":"XX1","status":"queued"}""", FailureReasons.UnreadableAnswer)]
    [InlineData(HttpStatusCode.InternalServerError, "{}", FailureReasons.OutcomeUnknown)]
    public async Task An_answer_that_leaves_open_whether_twilio_sent_fails_without_a_retry(HttpStatusCode status, string body, string reason)
    {
        var harness = new Harness { Twilio = new(_ => FakeTwilio.Reply(status, body)) };
        harness.Settings[TwilioConfigKeys.OperatorNumbers] = Harness.FirstOperator;

        NotificationDeliveryResult result = await harness.Plugin().DeliverAsync(Harness.ToOperators("evt-unsure"), CancellationToken.None);

        Assert.Equal((NotificationDeliveryStatus.Failed, reason), (result.Status, result.Reason));
        Assert.Single(harness.Twilio.Requests);
    }

    [Fact]
    public async Task A_store_fault_or_a_held_claim_leaves_the_event_to_a_later_delivery()
    {
        // A broken store gives RetryLater with StoreUnavailable before any request is made.
        var broken = new Harness { Store = new PlainStore(new InMemoryPluginStore(TimeProvider.System), broken: true) };
        NotificationDeliveryResult storeDown = await broken.Plugin().DeliverAsync(Harness.ToOperators("evt-down"), CancellationToken.None);
        Assert.Equal((NotificationDeliveryStatus.RetryLater, FailureReasons.StoreUnavailable), (storeDown.Status, storeDown.Reason));
        Assert.Empty(broken.Twilio.Requests);

        // The claim is held on an advanced store and on a plain one alike.
        var advanced = new InMemoryPluginStore(TimeProvider.System);
        // Writing the lock key first makes another delivery appear to hold the claim for this
        // event and operator. The same store is then used directly and through PlainStore.
        await advanced.SetAsync(DeliveryKeys.Lock("evt-held", Harness.FirstOperator), "1", CancellationToken.None);
        foreach (IPluginStore store in new IPluginStore[] { advanced, new PlainStore(advanced) })
        {
            var held = new Harness { Store = store };
            held.Settings[TwilioConfigKeys.OperatorNumbers] = Harness.FirstOperator;

            NotificationDeliveryResult inProgress = await held.Plugin().DeliverAsync(Harness.ToOperators("evt-held"), CancellationToken.None);

            Assert.Equal((NotificationDeliveryStatus.RetryLater, FailureReasons.DeliveryInProgress), (inProgress.Status, inProgress.Reason));
            Assert.Empty(held.Twilio.Requests);
        }
    }

    [Fact]
    public async Task A_plain_store_claims_by_read_and_write_and_keeps_the_marker()
    {
        var inner = new InMemoryPluginStore(TimeProvider.System);
        var harness = new Harness { Store = new PlainStore(inner) };
        harness.Settings[TwilioConfigKeys.OperatorNumbers] = Harness.FirstOperator;
        var plugin = harness.Plugin();

        await plugin.DeliverAsync(Harness.ToOperators("evt-plain"), CancellationToken.None);
        // The second delivery finds the done key and reports Delivered without sending. Afterwards
        // the lock key is gone, and the done key holds sent: followed by the fake's first message
        // sid.
        NotificationDeliveryResult again = await plugin.DeliverAsync(Harness.ToOperators("evt-plain"), CancellationToken.None);

        Assert.Equal(NotificationDeliveryStatus.Delivered, again.Status);
        Assert.Single(harness.Twilio.Requests);
        Assert.Null(await inner.GetAsync(DeliveryKeys.Lock("evt-plain", Harness.FirstOperator), CancellationToken.None));
        Assert.Equal("sent:SM00000000000000000000000000000001", await inner.GetAsync(DeliveryKeys.Done("evt-plain", Harness.FirstOperator), CancellationToken.None));
    }

    [Fact]
    public async Task Missing_settings_send_nothing_and_say_not_configured()
    {
        var harness = new Harness();
        // A whitespace auth token counts as missing. Delivery asks the host to retry later with
        // NotConfigured, and /test answers 409.
        harness.Settings[TwilioConfigKeys.AuthToken] = " ";
        var plugin = harness.Plugin();

        NotificationDeliveryResult result = await plugin.DeliverAsync(Harness.ToOperators("evt-unset"), CancellationToken.None);
        var reply = await plugin.HandleAsync(Harness.Post(PluginArea.Admin, "/test"), CancellationToken.None);

        Assert.Equal((NotificationDeliveryStatus.RetryLater, FailureReasons.NotConfigured), (result.Status, result.Reason));
        Assert.Equal((409, "not_configured"), (reply.StatusCode, Harness.Member(reply, "code")));
        Assert.Empty(harness.Twilio.Requests);
    }

    [Fact]
    public void Combined_reports_put_a_retry_before_a_failure_and_keep_the_longest_wait()
    {
        // Retry beats failure, and failure beats AlreadyDone. The reason comes from the first
        // RetryLater entry, rate_limited, while RetryAfter takes the longest wait, 60 s.
        NotificationDeliveryResult result = DeliveryResults.Combine(
        [
            new(DeliveryOutcome.Failed, Reason: "twilio_21211"),
            new(DeliveryOutcome.RetryLater, TimeSpan.FromSeconds(10), "rate_limited"),
            new(DeliveryOutcome.RetryLater, TimeSpan.FromSeconds(60), "service_unavailable"),
            new(DeliveryOutcome.AlreadyDone),
        ]);

        Assert.Equal((NotificationDeliveryStatus.RetryLater, "rate_limited", TimeSpan.FromSeconds(60)), (result.Status, result.Reason, result.RetryAfter));
        // AlreadyDone alone counts as Delivered, but next to a failure the failure wins.
        Assert.Equal(NotificationDeliveryStatus.Failed, DeliveryResults.Combine([new(DeliveryOutcome.AlreadyDone), new(DeliveryOutcome.Failed)]).Status);
        Assert.Equal(NotificationDeliveryStatus.Delivered, DeliveryResults.Combine([new(DeliveryOutcome.AlreadyDone)]).Status);
    }
}
