// Stands in for the Hostpanel plugin SDK, which no registry serves: only what the Twilio plugin calls.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>An outbound exchange that failed in transport, ran out of time, or was answered out of bounds.</summary>
public sealed class PluginHttpException(string message, Exception? inner = null) : Exception(message, inner);
