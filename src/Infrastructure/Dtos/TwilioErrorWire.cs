/*
 * Deserialization target for an error reply that keeps only its numeric error code, if there is
 * one.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Twilio.Infrastructure.Dtos;

internal sealed class TwilioErrorWire
{
    [JsonPropertyName("code")]
    public int? Code { get; set; }
}
