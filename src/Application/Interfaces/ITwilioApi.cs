using Renrelia.Hostpanel.Plugins.Twilio.Domain;

namespace Renrelia.Hostpanel.Plugins.Twilio.Application.Interfaces;

/// <summary>The one Twilio call TwilioNotifier makes; TwilioApiClient makes it over HTTP.</summary>
public interface ITwilioApi
{
    Task<SentMessage> SendMessageAsync(string to, string body, CancellationToken ct);
}
