using System.Text;
using System.Text.Json;
using Hostpanel.Host;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Notifications;
using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Renrelia.Hostpanel.Plugins.Twilio.Application;
using Renrelia.Hostpanel.Plugins.Twilio.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Twilio.Tests;

/// <summary>
/// Joins the plugin as the host does: its public constructor, the named "twilio" client over a FakeTwilio,
/// and the host's in-memory store. A test changes Settings, Twilio or Store before it calls Plugin().
/// </summary>
internal sealed class Harness
{
    public const string AccountSid = "AC0123456789abcdef0123456789abcdef";
    public const string AuthToken = "test-auth-token-1234";
    public const string CallbackUrl = "https://panel.example.test/plugins/twilio/status";
    public const string FirstOperator = "+15551230001";
    public const string SecondOperator = "+15551230002";

    public Dictionary<string, string?> Settings { get; } = new()
    {
        [TwilioConfigKeys.AccountSid] = AccountSid,
        [TwilioConfigKeys.AuthToken] = AuthToken,
        [TwilioConfigKeys.FromNumber] = "+15005550006",
        [TwilioConfigKeys.OperatorNumbers] = $"{FirstOperator}, {SecondOperator}",
        [TwilioConfigKeys.NotifyClients] = "true",
        [TwilioConfigKeys.StatusCallbackUrl] = CallbackUrl,
    };

    public FakeTwilio Twilio { get; set; } = FakeTwilio.Accepting();

    public IPluginStore Store { get; set; } = new InMemoryPluginStore(TimeProvider.System);

    public RecordingLogger Log { get; } = new();

    public IConfiguration Configuration() => new ConfigurationBuilder()
        .AddInMemoryCollection(Settings.Select(setting => KeyValuePair.Create($"integration:twilio:{setting.Key}", setting.Value)))
        .Build();

    public TwilioNotificationPlugin Plugin()
    {
        var services = new ServiceCollection();
        services.AddHttpClient(TwilioNotificationPlugin.PluginId).ConfigurePrimaryHttpMessageHandler(() => Twilio);
        return new(Configuration(), Log, services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>(), Store);
    }

    public static NotificationMessage ToOperators(string eventId, string text = "Server web01 is down")
        => new(eventId, NotificationAudience.Operator, null, text, null, new Uri("https://panel.example.test/admin/servers/1"));

    /// <summary>A POST to one of the plugin's routes; the header name is lowercase, as some hosts pass it.</summary>
    public static PluginCall Post(PluginArea area, string route, string body = "", string? signature = null)
        => new(area, PluginRouteMethod.Post, route, Encoding.UTF8.GetBytes(body),
            signature is null ? new Dictionary<string, IReadOnlyList<string>>() : new() { ["x-twilio-signature"] = [signature] });

    /// <summary>A JSON member of a reply's body.</summary>
    public static string? Member(PluginReply reply, string name)
        => JsonDocument.Parse(reply.Body).RootElement.GetProperty(name).ToString();
}
