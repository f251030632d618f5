// Stands in for the Hostpanel plugin SDK, which no registry serves: only what the Twilio plugin calls.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Public routes are open to the internet; Admin routes only to a signed-in operator.</summary>
public enum PluginArea
{
    Public,
    Admin,
}
