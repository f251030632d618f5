/*
 * Deserialization target for the account reply that keeps only its status field.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Twilio.Infrastructure.Dtos;

internal sealed class TwilioAccountWire
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }
}
