/*
 * Deserialization target for the send reply that keeps only the message SID and its status.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Twilio.Infrastructure.Dtos;

internal sealed class TwilioMessageWire
{
    [JsonPropertyName("sid")]
    public string? Sid { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }
}
