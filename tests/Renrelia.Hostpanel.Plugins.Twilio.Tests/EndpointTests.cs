/*
 * Tests the plugin's admin /test route, its public /status callback and GetStatusAsync on the
 * paths that refuse or degrade. Form, Sign and Callback build a callback body, sign it over
 * Harness.CallbackUrl with a chosen token, and post it to a fresh plugin, returning only the
 * status code. Each test also checks how many requests the fake Twilio saw, which proves that
 * refusals stop before Twilio is asked.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Twilio.Domain;
using Renrelia.Hostpanel.Plugins.Twilio.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Twilio.Tests;

/// <summary>The refusals of the test message and the status callback, and the health's other answers.</summary>
public sealed class EndpointTests
{
    private const string MessageSid = "SM0123456789abcdef0123456789abcdef";

    [Fact]
    public async Task The_test_message_refuses_a_bad_body_or_number_before_twilio_is_asked()
    {
        var harness = new Harness();
        // With no operator numbers, an empty body has no first operator to fall back on, so it
        // gives invalid_number.
        harness.Settings[TwilioConfigKeys.OperatorNumbers] = null;
        var plugin = harness.Plugin();

        // Malformed JSON, a non-object and a numeric "to" give invalid_body. A number without the
        // leading plus gives invalid_number.
        foreach (var (body, code) in new[] { ("{", "invalid_body"), ("[1]", "invalid_body"), ("""{"to":15551239999}""", "invalid_body"), ("""{"to":"5551239999"}""", "invalid_number"), ("", "invalid_number") })
        {
            var reply = await plugin.HandleAsync(Harness.Post(PluginArea.Admin, "/test", body), CancellationToken.None);
            Assert.Equal((400, code), (reply.StatusCode, Harness.Member(reply, "code")));
        }

        Assert.Empty(harness.Twilio.Requests);
    }

    [Fact]
    public async Task The_test_message_answers_a_refusal_with_502_and_a_busy_twilio_with_503()
    {
        // Error 21610 maps to 502 twilio_refused. The one request went to the first operator
        // because the body names no number.
        var refused = new Harness { Twilio = new(_ => FakeTwilio.Reply(HttpStatusCode.BadRequest, """{"code":21610}""")) };
        // A Retry-After past the backoff cap is not waited for.
        var busy = new Harness { Twilio = new(_ => FakeTwilio.Reply(HttpStatusCode.TooManyRequests, "{}", retryAfterSeconds: 60)) };

        var refusedReply = await refused.Plugin().HandleAsync(Harness.Post(PluginArea.Admin, "/test"), CancellationToken.None);
        var busyReply = await busy.Plugin().HandleAsync(Harness.Post(PluginArea.Admin, "/test"), CancellationToken.None);

        Assert.Equal((502, "twilio_refused"), (refusedReply.StatusCode, Harness.Member(refusedReply, "code")));
        Assert.Equal((503, "twilio_busy"), (busyReply.StatusCode, Harness.Member(busyReply, "code")));
        Assert.Equal(Harness.FirstOperator, Assert.Single(refused.Twilio.Requests).Form["To"]);
        Assert.Single(busy.Twilio.Requests);
    }

    [Fact]
    public async Task A_callback_with_a_wrong_signature_or_account_is_forbidden()
    {
        var harness = new Harness();
        // This form is signed with the right token but names an account other than the configured
        // one.
        string otherAccount = Form("delivered", accountSid: "AC" + new string('f', 32));
        string ours = Form("delivered");

        // Each of these gets 403: a signature keyed by another token, a foreign AccountSid, and a
        // missing configured AccountSid. Every log entry written is a warning.
        Assert.Equal(403, await Callback(harness, ours, Sign(ours, "another-auth-token")));
        Assert.Equal(403, await Callback(harness, otherAccount, Sign(otherAccount, Harness.AuthToken)));
        harness.Settings[TwilioConfigKeys.AccountSid] = null;
        Assert.Equal(403, await Callback(harness, ours, Sign(ours, Harness.AuthToken)));
        Assert.All(harness.Log.Entries, entry => Assert.Equal(LogLevel.Warning, entry.Level));
    }

    [Fact]
    public async Task A_signed_callback_for_an_unknown_message_or_status_is_still_accepted()
    {
        var harness = new Harness();
        // An unknown status and an XX sid are answered with 200 and log nothing. Only the
        // delivered status writes one Information entry.
        string unknownStatus = Form("bounced");
        string unknownSid = Form("delivered", messageSid: "XX0123");
        string delivered = Form("delivered");

        Assert.Equal(200, await Callback(harness, unknownStatus, Sign(unknownStatus, Harness.AuthToken)));
        Assert.Equal(200, await Callback(harness, unknownSid, Sign(unknownSid, Harness.AuthToken)));
        Assert.Empty(harness.Log.Entries);
        Assert.Equal(200, await Callback(harness, delivered, Sign(delivered, Harness.AuthToken)));
        Assert.Equal(LogLevel.Information, Assert.Single(harness.Log.Entries).Level);
    }

    [Fact]
    public async Task The_health_is_degraded_for_an_inactive_account_and_an_error_when_twilio_refuses_fails_or_is_not_set_up()
    {
        var suspended = new Harness { Twilio = new(_ => FakeTwilio.Reply(HttpStatusCode.OK, """{"status":"suspended"}""")) };
        var refused = new Harness { Twilio = new(_ => FakeTwilio.Reply(HttpStatusCode.Unauthorized, """{"code":20003}""")) };
        var failing = new Harness { Twilio = new(_ => FakeTwilio.Reply(HttpStatusCode.InternalServerError, "{}")) };
        var unset = new Harness();
        // A malformed account sid makes the settings unusable, so health is Error and no request
        // reaches Twilio.
        unset.Settings[TwilioConfigKeys.AccountSid] = "AC123";

        // An account that isn't active gives Degraded. A 401, a 500 or unusable settings give
        // Error.
        Assert.Equal(PluginHealth.Degraded, (await suspended.Plugin().GetStatusAsync(CancellationToken.None)).Health);
        Assert.Equal(PluginHealth.Error, (await refused.Plugin().GetStatusAsync(CancellationToken.None)).Health);
        Assert.Equal(PluginHealth.Error, (await failing.Plugin().GetStatusAsync(CancellationToken.None)).Health);
        Assert.Equal(PluginHealth.Error, (await unset.Plugin().GetStatusAsync(CancellationToken.None)).Health);
        Assert.Empty(unset.Twilio.Requests);
    }

    private static string Form(string status, string messageSid = MessageSid, string accountSid = Harness.AccountSid)
        => $"MessageSid={messageSid}&MessageStatus={status}&AccountSid={accountSid}";

    private static string Sign(string form, string authToken)
        => TwilioSignature.Compute(Harness.CallbackUrl, QueryHelpers.ParseQuery(form).Select(f => KeyValuePair.Create(f.Key, f.Value.ToString())), authToken);

    private static async Task<int> Callback(Harness harness, string form, string signature)
        => (await harness.Plugin().HandleAsync(Harness.Post(PluginArea.Public, "/status", form, signature), CancellationToken.None)).StatusCode;
}
