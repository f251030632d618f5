// Stands in for the Hostpanel plugin SDK, which no registry serves: only what the Twilio plugin calls.
namespace Hostpanel.Sdk.Plugins.Lifecycle;

/// <summary>Asked by the host for the plugin's health.</summary>
public interface IPluginStatus
{
    Task<PluginStatusReport> GetStatusAsync(CancellationToken ct);
}
