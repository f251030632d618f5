// Stands in for Hostpanel, which can't be had here: a short host that creates the Twilio plugin through its
// public constructor and calls its three doors from HTTP routes.
using System.Text.Json.Serialization;
using Hostpanel.Host;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Notifications;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Twilio.Application;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
builder.Services.AddSingleton<IPluginStore>(new InMemoryPluginStore(TimeProvider.System));
builder.Services.AddHttpClient(TwilioNotificationPlugin.PluginId)
    .ConfigurePrimaryHttpMessageHandler(services => new TwilioStandInHandler(
        builder.Configuration.GetSection("TwilioStandIn"), services.GetRequiredService<ILogger<TwilioStandInHandler>>()));
builder.Services.AddSingleton<TwilioNotificationPlugin>();

var app = builder.Build();

// Posting the same event again is the host's redelivery.
app.MapPost("/admin/notifications", (NotificationMessage message, TwilioNotificationPlugin plugin, CancellationToken ct) => plugin.DeliverAsync(message, ct));
app.MapGet("/admin/plugins/twilio", (TwilioNotificationPlugin plugin, CancellationToken ct) => plugin.GetStatusAsync(ct));
app.MapMethods("/plugins/twilio/{**route}", ["GET", "POST"], (HttpContext http, TwilioNotificationPlugin plugin) => CallAsync(http, plugin, PluginArea.Public));
app.MapMethods("/admin/plugins/twilio/{**route}", ["GET", "POST"], (HttpContext http, TwilioNotificationPlugin plugin) => CallAsync(http, plugin, PluginArea.Admin));

app.Run();

// Hands one request to the plugin's routes and writes its reply back as it is.
static async Task CallAsync(HttpContext http, TwilioNotificationPlugin plugin, PluginArea area)
{
    using var body = new MemoryStream();
    await http.Request.Body.CopyToAsync(body, http.RequestAborted);
    var headers = http.Request.Headers.ToDictionary(h => h.Key, h => (IReadOnlyList<string>)h.Value.ToArray()!, StringComparer.OrdinalIgnoreCase);
    var method = HttpMethods.IsPost(http.Request.Method) ? PluginRouteMethod.Post : PluginRouteMethod.Get;
    var call = new PluginCall(area, method, "/" + http.Request.RouteValues["route"], body.ToArray(), headers);

    PluginReply reply = await plugin.HandleAsync(call, http.RequestAborted);
    http.Response.StatusCode = reply.StatusCode;
    http.Response.ContentType = reply.ContentType;
    await http.Response.Body.WriteAsync(reply.Body, http.RequestAborted);
}
