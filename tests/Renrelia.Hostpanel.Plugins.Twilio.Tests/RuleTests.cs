/*
 * Tests the rules behind every send: TwilioSettingsReader, which throws InvalidOperationException
 * on a bad setting, and the MessageSafety, MessageTemplate, PhoneNumbers and RetryDelays helpers.
 */
using Microsoft.Extensions.Configuration;
using Renrelia.Hostpanel.Plugins.Twilio.Domain;
using Renrelia.Hostpanel.Plugins.Twilio.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Twilio.Tests;

/// <summary>The settings reader and the message rules that every send goes through.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Each row breaks one setting of an otherwise valid Harness. The rows cover a short sid, a
    /// missing token, a number without a plus, an http or underscored callback host, a list with
    /// one bad entry, and a "yes" that isn't a boolean.
    /// </summary>
    [Theory]
    [InlineData(TwilioConfigKeys.AccountSid, "AC0123")]
    [InlineData(TwilioConfigKeys.AuthToken, null)]
    [InlineData(TwilioConfigKeys.FromNumber, "15005550006")]
    [InlineData(TwilioConfigKeys.MessagingServiceSid, "MG0123")]
    [InlineData(TwilioConfigKeys.StatusCallbackUrl, "http://panel.example.test/status")]
    [InlineData(TwilioConfigKeys.StatusCallbackUrl, "https://panel_1.example.test/status")]
    [InlineData(TwilioConfigKeys.OperatorNumbers, "+15551230001, 5551230002")]
    [InlineData(TwilioConfigKeys.NotifyClients, "yes")]
    public void The_settings_reader_refuses_a_malformed_setting(string key, string? value)
    {
        var harness = new Harness();
        harness.Settings[key] = value;
        var reader = new TwilioSettingsReader(harness.Configuration());

        // Both reads run, so the throw may come from either one.
        Assert.Throws<InvalidOperationException>(() => { reader.ReadClient(); reader.ReadNotifications(); });
    }

    [Fact]
    public void The_settings_reader_wants_a_sender_and_prefers_the_messaging_service()
    {
        var harness = new Harness();
        harness.Settings[TwilioConfigKeys.FromNumber] = null;
        Assert.Throws<InvalidOperationException>(() => new TwilioSettingsReader(harness.Configuration()).ReadClient());

        harness.Settings[TwilioConfigKeys.FromNumber] = "+15005550006";
        harness.Settings[TwilioConfigKeys.MessagingServiceSid] = "MG" + new string('a', 32);
        TwilioClientOptions client = new TwilioSettingsReader(harness.Configuration()).ReadClient();

        // With both senders set, the messaging service wins and FromNumber becomes null. With
        // neither set, ReadClient throws.
        Assert.Equal((null, "MG" + new string('a', 32)), (client.FromNumber, client.MessagingServiceSid));
    }

    [Fact]
    public void Message_safety_redacts_secrets_and_card_numbers_then_cuts_at_1600()
    {
        // Listed secrets become [redacted], but the four-character 1234 is left in place. The card
        // number and the kept reference differ only in their last digit, so the shape alone does
        // not decide.
        Assert.Equal("key [redacted], pin 1234", MessageSafety.Clean("key s3cr3t-value, pin 1234", ["s3cr3t-value", "1234"]));
        Assert.Equal("card [redacted] ok", MessageSafety.Clean("card 4111-1111-1111-1111 ok", []));
        Assert.Equal("ref 4111 1111 1111 1112", MessageSafety.Clean("ref 4111 1111 1111 1112", []));
        Assert.Equal(new string('x', MessageSafety.MaxBodyLength), MessageSafety.Clean(new string('x', 2000), []));
    }

    [Fact]
    public void A_template_fills_its_tokens_and_falls_back_when_blank_or_empty()
    {
        // A blank template falls back to the default, and a null link leaves no trailing space.
        // Tokens are case-sensitive, so {Text} stays as it is. A template that renders empty falls
        // back to the default too.
        Assert.Equal("Down web01", MessageTemplate.Render(" ", "{text} {link}", "Down web01", null, null));
        Assert.Equal("INV-7: Paid {Text} https://p.test/7", MessageTemplate.Render("{number}: {text} {Text} {link}", "{text}", "Paid", "INV-7", "https://p.test/7"));
        Assert.Equal("Paid", MessageTemplate.Render("{link}", "{text}", "Paid", null, null));
    }

    [Fact]
    public void Phone_numbers_are_masked_and_lists_parsed_whole_or_not_at_all()
    {
        Assert.Equal("+15*******67", PhoneNumbers.Mask("+15551234567"));
        // A long number keeps its first three and last two characters. The short +4412 keeps only
        // the plus, and a number without a plus is not shown at all.
        Assert.Equal("+****", PhoneNumbers.Mask("+4412"));
        Assert.Equal("(invalid number)", PhoneNumbers.Mask("15551234567"));

        // Semicolons, newlines and commas separate entries, and repeats are dropped while order is
        // kept. One bad entry such as +05551230002 fails the whole list and leaves it empty.
        Assert.True(PhoneNumbers.TryParseList("+15551230001;+15551230002\n+15551230001", out var numbers));
        Assert.Equal(["+15551230001", "+15551230002"], numbers);
        Assert.False(PhoneNumbers.TryParseList("+15551230001, +05551230002", out numbers));
        Assert.Empty(numbers);
    }

    [Fact]
    public void Retry_delays_double_up_to_the_cap_and_give_up_on_a_longer_retry_after()
    {
        // With no Retry-After, the delay doubles from 1 s and stops at 5 s. A Retry-After replaces
        // a shorter backoff but not a longer one. Past the 5 s cap the result is null, meaning
        // give up. Retry numbers start at 1.
        Assert.Equal([1, 2, 4, 5], new[] { 1, 2, 3, 4 }.Select(retry => RetryDelays.Before(retry, null)!.Value.TotalSeconds));
        Assert.Equal(TimeSpan.FromSeconds(3), RetryDelays.Before(1, TimeSpan.FromSeconds(3)));
        Assert.Equal(TimeSpan.FromSeconds(4), RetryDelays.Before(3, TimeSpan.FromSeconds(1)));
        Assert.Null(RetryDelays.Before(1, TimeSpan.FromSeconds(6)));
        Assert.Throws<ArgumentOutOfRangeException>(() => RetryDelays.Before(0, null));
    }
}
