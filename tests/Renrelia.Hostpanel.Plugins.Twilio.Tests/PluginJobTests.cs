/*
 * Tests each job the plugin does for the host on its success path: operator and client
 * notifications, the admin test message, the signed status callback, the health check and the
 * route table. A default Harness supplies two operators, a From number and a callback URL. Each
 * test reads back the form or path that the fake Twilio recorded.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Notifications;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Twilio.Tests;

/// <summary>One test a job, through the plugin as the host joins it.</summary>
public sealed class PluginJobTests
{
    [Fact]
    public async Task An_operator_notification_texts_each_operator_once()
    {
        var harness = new Harness();
        var plugin = harness.Plugin();
        // The body contains the auth token itself, so the sent text must show it redacted.
        var message = Harness.ToOperators("evt-1", $"Login failed, token {Harness.AuthToken}");

        NotificationDeliveryResult first = await plugin.DeliverAsync(message, CancellationToken.None);
        // Repeating the same event sends nothing more. There are exactly two requests, one per
        // operator, in list order.
        NotificationDeliveryResult again = await plugin.DeliverAsync(message, CancellationToken.None);

        Assert.Equal(NotificationDeliveryStatus.Delivered, first.Status);
        Assert.Equal(NotificationDeliveryStatus.Delivered, again.Status);
        Assert.Equal([Harness.FirstOperator, Harness.SecondOperator], harness.Twilio.Requests.Select(r => r.Form["To"].ToString()));
        Assert.All(harness.Twilio.Requests, request =>
        {
            Assert.Equal($"/2010-04-01/Accounts/{Harness.AccountSid}/Messages.json", request.Path);
            // Operator texts get the message's link appended after a space.
            Assert.Equal("Login failed, token [redacted] https://panel.example.test/admin/servers/1", request.Form["Body"]);
            Assert.Equal("+15005550006", request.Form["From"]);
            Assert.Equal(Harness.CallbackUrl, request.Form["StatusCallback"]);
        });
    }

    [Fact]
    public async Task A_client_notification_texts_the_client_without_the_link()
    {
        var harness = new Harness();
        // A number and a link are given, yet the client's body is the text alone.
        var message = new NotificationMessage("evt-2", NotificationAudience.Client, new(NotificationRecipientKind.PhoneNumber, "+447700900123"), "Your invoice is ready", "INV-7", new Uri("https://panel.example.test/admin/invoices/7"));

        NotificationDeliveryResult result = await harness.Plugin().DeliverAsync(message, CancellationToken.None);

        Assert.Equal(NotificationDeliveryStatus.Delivered, result.Status);
        var (_, form) = Assert.Single(harness.Twilio.Requests);
        Assert.Equal("+447700900123", form["To"]);
        Assert.Equal("Your invoice is ready", form["Body"]);
    }

    [Fact]
    public async Task A_test_message_is_sent_and_answered_with_its_sid_and_the_masked_number()
    {
        var harness = new Harness();

        var reply = await harness.Plugin().HandleAsync(Harness.Post(PluginArea.Admin, "/test", """{"to":"+15551239999"}"""), CancellationToken.None);

        Assert.Equal(200, reply.StatusCode);
        Assert.Equal("True", Harness.Member(reply, "sent"));
        Assert.Equal("SM00000000000000000000000000000001", Harness.Member(reply, "messageSid"));
        Assert.Equal("queued", Harness.Member(reply, "status"));
        // The reply masks the number, keeping its first three and last two characters, while
        // Twilio receives it in full.
        Assert.Equal("+15*******99", Harness.Member(reply, "to"));
        Assert.Equal("+15551239999", Assert.Single(harness.Twilio.Requests).Form["To"]);
    }

    [Fact]
    public async Task A_signed_status_callback_is_heard_and_a_failure_logged_with_its_code()
    {
        var harness = new Harness();
        // Worked out with openssl: HMAC-SHA1 of the callback URL and the sorted fields, keyed by the auth token.
        const string signature = "7q/7sP8POmRhwkgAeZboKuDs348=";
        const string form = $"MessageSid=SM0123456789abcdef0123456789abcdef&MessageStatus=undelivered&ErrorCode=30003&AccountSid={Harness.AccountSid}";

        // An undelivered status with an ErrorCode gets 200 and is written as one warning naming
        // the sid, the status and the code.
        var reply = await harness.Plugin().HandleAsync(Harness.Post(PluginArea.Public, "/status", form, signature), CancellationToken.None);

        Assert.Equal(200, reply.StatusCode);
        var (level, text) = Assert.Single(harness.Log.Entries);
        Assert.Equal(LogLevel.Warning, level);
        Assert.Equal("Twilio reported message SM0123456789abcdef0123456789abcdef as undelivered (Twilio error 30003)", text);
    }

    [Fact]
    public async Task The_health_is_healthy_when_twilio_says_the_account_is_active()
    {
        var harness = new Harness { Twilio = new(_ => FakeTwilio.Reply(HttpStatusCode.OK, """{"status":"active"}""")) };

        var report = await harness.Plugin().GetStatusAsync(CancellationToken.None);

        Assert.Equal(PluginHealth.Healthy, report.Health);
        // Health reads the account resource, which is the .json path under the account sid.
        Assert.Equal($"/2010-04-01/Accounts/{Harness.AccountSid}.json", Assert.Single(harness.Twilio.Requests).Path);
    }

    [Fact]
    public async Task Other_routes_are_not_found()
    {
        var plugin = new Harness().Plugin();

        // Each route belongs to one area: /test only under Admin and /status only under Public.
        // Swapping the areas gives 404, the same as an unknown path.
        foreach (var call in new[] { Harness.Post(PluginArea.Public, "/test"), Harness.Post(PluginArea.Admin, "/status"), Harness.Post(PluginArea.Admin, "/other") })
        {
            var reply = await plugin.HandleAsync(call, CancellationToken.None);
            Assert.Equal(404, reply.StatusCode);
            Assert.Equal("route_not_found", Harness.Member(reply, "code"));
        }
    }
}
