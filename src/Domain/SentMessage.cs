namespace Renrelia.Hostpanel.Plugins.Twilio.Domain;

/// <summary>What reaching once buys: the SID to record, and the status Twilio reported at that moment.</summary>
public sealed record SentMessage(string Sid, string Status);
