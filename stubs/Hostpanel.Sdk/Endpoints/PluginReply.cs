// Stands in for the Hostpanel plugin SDK, which no registry serves: only what the Twilio plugin calls.
using System.Text.Json;

namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>What the host writes back for a plugin route, as it is.</summary>
public sealed record PluginReply(int StatusCode, string ContentType, ReadOnlyMemory<byte> Body)
{
    public static PluginReply Problem(int status, string code, string? detail = null)
        => new(status, "application/problem+json", JsonSerializer.SerializeToUtf8Bytes(new { status, code, detail }));

    public static PluginReply Raw(int status, ReadOnlyMemory<byte> body, string contentType) => new(status, contentType, body);

    // Declared as object, so the value is written by its runtime type.
    public static PluginReply Json(object value) => new(200, "application/json", JsonSerializer.SerializeToUtf8Bytes(value));
}
