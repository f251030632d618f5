namespace Renrelia.Hostpanel.Plugins.Twilio.Domain;

/// <summary>What Twilio answered to one send: the SID to record, and the status it reported at that moment.</summary>
public sealed record SentMessage(string Sid, string Status);
