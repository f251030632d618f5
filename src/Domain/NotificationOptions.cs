namespace Renrelia.Hostpanel.Plugins.Twilio.Domain;

/// <remarks>
/// Everything here arrives from the Settings page already normalized and validated, so none of it is
/// re-checked here. <see cref="OperatorTemplate"/> and <see cref="ClientTemplate"/> are the stored value; an
/// empty or missing one means "use the default".
/// </remarks>
public sealed record NotificationOptions(
    IReadOnlyList<string> OperatorNumbers,
    bool NotifyClients,
    string? OperatorTemplate,
    string? ClientTemplate);
