// Stands in for the Hostpanel plugin SDK, which no registry serves: only what the Twilio plugin calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Lifecycle;

public sealed record PluginStatusReport(PluginHealth Health, string Message);
