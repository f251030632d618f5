using System.Net;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Notifications;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Twilio.Domain;
using Renrelia.Hostpanel.Plugins.Twilio.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Twilio.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Twilio.Infrastructure;
using Renrelia.Hostpanel.Plugins.Twilio.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
namespace Renrelia.Hostpanel.Plugins.Twilio.Application;

/// <summary>
/// The Twilio SMS notification channel. It delivers notifications through Twilio, reports whether Twilio
/// accepts the stored account SID and auth token, and its <see cref="IPluginEndpoints"/> answer Twilio's
/// status callback outside the admin area and the "send a test message" action inside it.
/// </summary>
public sealed class TwilioNotificationPlugin : IPluginEndpoints, IPluginStatus, INotificationChannelPlugin
{
    /// <summary>
    /// Also the name of the HttpClient taken from the factory, so renaming it changes which named
    /// client configuration applies.
    /// </summary>
    public const string PluginId = "twilio";

    /// <summary>The inside, relative to the admin area: <c>POST /test</c> sends a test message.</summary>
    public const string TestRoute = "/test";

    /// <summary>The outside: Twilio's <c>POST /status</c> status callbacks.</summary>
    public const string StatusRoute = "/status";

    /// <summary>
    /// The only account status GetStatusAsync counts as healthy; the comparison is exact and
    /// case-sensitive, and any other value reads as Degraded.
    /// </summary>
    private const string ActiveAccount = "active";

    private readonly TwilioSettingsReader _settings;
    private readonly IPluginStore _store;
    private readonly ILogger<TwilioNotificationPlugin> _logger;
    private readonly HttpClient _http;
    private readonly TimeProvider _time;

    public TwilioNotificationPlugin(IConfiguration configuration, ILogger<TwilioNotificationPlugin> logger, IHttpClientFactory httpClientFactory, IPluginStore store)
        : this(configuration, logger, httpClientFactory.CreateClient(PluginId), TimeProvider.System, store) { }

    /// <summary>
    /// Takes the HttpClient and TimeProvider directly; the public constructor supplies the named
    /// client and TimeProvider.System.
    /// </summary>
    internal TwilioNotificationPlugin(IConfiguration configuration, ILogger<TwilioNotificationPlugin> logger, HttpClient httpClient, TimeProvider time, IPluginStore store)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(store);

        // Only the reader is kept; settings are asked for afresh on each delivery, status check
        // and callback rather than once here.
        _settings = new TwilioSettingsReader(configuration);
        _logger = logger;
        _http = httpClient;
        _time = time;
        _store = store;
    }

    public async Task<NotificationDeliveryResult> DeliverAsync(NotificationMessage message, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(message);

        TwilioNotifier notifier;
        try
        {
            notifier = CreateNotifier(out _);
        }
        catch (InvalidOperationException ex)
        {
            // Sent nothing. Answer "retry later" rather than throwing: Twilio may simply not be set up
            // yet, which is not a fault.
            _logger.LogWarning("Twilio sent nothing for event {EventId}: {Reason}", message.EventId, ex.Message);
            return NotificationDeliveryResult.RetryLater(reason: FailureReasons.NotConfigured);
        }

        return await notifier.DeliverAsync(message, _store, ct);
    }

    /// <summary>Routes Twilio's status callback and the admin's "send a test message" action; any other
    /// route is answered with a 404.</summary>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        if (call.Area == PluginArea.Public && call.Method == PluginRouteMethod.Post && call.Route == StatusRoute)
        {
            // Built per call from the current settings. An unset account SID makes the endpoint
            // answer every callback with a 403.
            return new TwilioStatusCallbackEndpoint(_settings.ReadCallbackUrlText(), _settings.ReadAuthToken(), _settings.ReadAccountSid(), _logger).Handle(call);
        }

        if (call.Area == PluginArea.Admin && call.Method == PluginRouteMethod.Post && call.Route == TestRoute)
        {
            TwilioNotifier notifier;
            NotificationOptions options;
            try
            {
                notifier = CreateNotifier(out options);
            }
            catch (InvalidOperationException ex)
            {
                // A 409 rather than a 400: the request itself is fine, but the plugin is not set
                // up.
                return PluginReply.Problem((int)HttpStatusCode.Conflict, "not_configured", ex.Message);
            }

            // With no operator number configured the default is null, so a request without "to" is
            // answered with a 400.
            return await new TwilioTestMessageEndpoint(notifier, options.OperatorNumbers.FirstOrDefault()).HandleAsync(call, ct);
        }

        return PluginReply.Problem((int)HttpStatusCode.NotFound, "route_not_found");
    }

    public async Task<PluginStatusReport> GetStatusAsync(CancellationToken ct)
    {
        TwilioApiClient client;
        try
        {
            client = CreateClient();
        }
        catch (InvalidOperationException ex)
        {
            // The SID or token never went in, or the configuration could not be read.
            return new PluginStatusReport(PluginHealth.Error, ex.Message);
        }

        try
        {
            return await client.GetAccountStatusAsync(ct) == ActiveAccount
                ? new PluginStatusReport(PluginHealth.Healthy, "Twilio accepted the account SID and auth token.")
                : new PluginStatusReport(PluginHealth.Degraded, "The Twilio account is not active.");
        }
        catch (TwilioApiException ex) when (ex.Kind == TwilioFailureKind.Refused)
        {
            // Twilio refused the stored SID and token: the account is unusable as configured.
            return new PluginStatusReport(PluginHealth.Error, "Twilio refused the account SID or auth token.");
        }
        catch (TwilioApiException ex)
        {
            // Any other Twilio failure, busy or unreachable included, also reads as Error, with
            // Twilio's message as the text.
            return new PluginStatusReport(PluginHealth.Error, ex.Message);
        }
    }

    private TwilioApiClient CreateClient()
        => new(_http, new PluginHttp(_time), _settings.ReadClient(), _time);

    private TwilioNotifier CreateNotifier(out NotificationOptions options)
    {
        TwilioClientOptions client = _settings.ReadClient();
        options = _settings.ReadNotifications();

        return new(
            new TwilioApiClient(_http, new PluginHttp(_time), client, _time),
            options,
            [client.AuthToken],
            _time,
            _logger);
    }
}
