// Stands in for the Hostpanel plugin SDK, which no registry serves: only what the Twilio plugin calls.
namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>A plugin's own HTTP routes, called by the host with the request it received.</summary>
public interface IPluginEndpoints
{
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}
