/*
 * Setting names within the plugin's configuration section; the settings reader puts
 * integration:twilio: in front of each one when it reads.
 */
namespace Renrelia.Hostpanel.Plugins.Twilio.Infrastructure.Configuration;

public static class TwilioConfigKeys
{
    public const string AccountSid = "account_sid";

    public const string AuthToken = "auth_token";

    public const string FromNumber = "from_number";

    public const string MessagingServiceSid = "messaging_service_sid";

    public const string OperatorNumbers = "operator_numbers";

    public const string NotifyClients = "notify_clients";

    public const string StatusCallbackUrl = "status_callback_url";

    public const string OperatorTemplate = "operator_template";

    public const string ClientTemplate = "client_template";

    /// <summary>
    /// Collects all nine keys in one list, so a new setting constant has to be added here as well
    /// to be included.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        AccountSid, AuthToken, FromNumber, MessagingServiceSid, OperatorNumbers,
        NotifyClients, StatusCallbackUrl, OperatorTemplate, ClientTemplate,
    ];
}
