// Stands in for Twilio's REST API, which can't be reached from here: the primary handler of the "twilio"
// client, answering the plugin's two calls for one account as Twilio does, so nothing leaves the machine.
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Renrelia.Hostpanel.Plugins.Twilio.Domain;

namespace Hostpanel.Host;

public sealed class TwilioStandInHandler(IConfiguration account, ILogger<TwilioStandInHandler> logger) : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        HttpResponseMessage response = await AnswerAsync(request, ct);
        // A network handler's answer carries its request; the plugin checks where the answer came from.
        response.RequestMessage = request;
        return response;
    }

    private async Task<HttpResponseMessage> AnswerAsync(HttpRequestMessage request, CancellationToken ct)
    {
        string sid = account["account_sid"] ?? string.Empty;
        string credential = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{sid}:{account["auth_token"]}"));
        string path = request.RequestUri?.AbsolutePath ?? string.Empty;
        string accountPath = $"/2010-04-01/Accounts/{sid}";

        if (request.Headers.Authorization is not { Scheme: "Basic" } auth || auth.Parameter != credential
            || !(path.StartsWith(accountPath + "/", StringComparison.Ordinal) || path.StartsWith(accountPath + ".", StringComparison.Ordinal)))
        {
            return Error(HttpStatusCode.Unauthorized, 20003, "Authenticate");
        }

        if (request.Method == HttpMethod.Post && path == accountPath + "/Messages.json")
        {
            // From and MessagingServiceSid are never checked here, whereas Twilio refuses a
            // message that names neither sender.
            var form = QueryHelpers.ParseQuery(request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(ct));
            string to = form.TryGetValue("To", out var toValues) ? toValues.ToString() : string.Empty;
            string body = form.TryGetValue("Body", out var bodyValues) ? bodyValues.ToString() : string.Empty;
            if (!PhoneNumbers.IsE164(to))
            {
                return Error(HttpStatusCode.BadRequest, 21211, $"The 'To' number {to} is not a valid phone number.");
            }

            if (body.Length == 0)
            {
                return Error(HttpStatusCode.BadRequest, 21602, "Message body is required.");
            }

            string messageSid = "SM" + Guid.NewGuid().ToString("N");
            logger.LogInformation("Twilio stand-in accepted SMS {MessageSid} to {To}: {Body}", messageSid, to, body);
            string status = form.ContainsKey("MessagingServiceSid") ? "accepted" : "queued";
            // The created message carries only sid, status, to and body, far fewer fields than
            // Twilio returns.
            return new HttpResponseMessage(HttpStatusCode.Created) { Content = JsonContent.Create(new { sid = messageSid, status, to, body }) };
        }

        if (request.Method == HttpMethod.Get && path == accountPath + ".json")
        {
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new { sid, status = account["account_status"] ?? "active" }) };
        }

        return Error(HttpStatusCode.NotFound, 20404, "The requested resource was not found");
    }

    private static HttpResponseMessage Error(HttpStatusCode status, int code, string message)
        => new(status) { Content = JsonContent.Create(new { code, message, status = (int)status }) };
}
