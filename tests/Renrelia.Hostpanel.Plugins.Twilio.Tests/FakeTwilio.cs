using System.Net;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace Renrelia.Hostpanel.Plugins.Twilio.Tests;

/// <summary>Plays Twilio's part: answers the n-th request (from 1) as the test says, and keeps each request's path and form.</summary>
internal sealed class FakeTwilio(Func<int, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(string Path, Dictionary<string, StringValues> Form)> Requests { get; } = [];

    /// <summary>Accepts every message under a new message SID.</summary>
    public static FakeTwilio Accepting() => new(n => Reply(HttpStatusCode.Created, $$"""{"sid":"SM{{n:x32}}","status":"queued"}"""));

    public static HttpResponseMessage Reply(HttpStatusCode status, string json, int? retryAfterSeconds = null)
    {
        var response = new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        if (retryAfterSeconds is { } seconds)
        {
            response.Headers.RetryAfter = new(TimeSpan.FromSeconds(seconds));
        }

        return response;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        string form = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(ct);
        Requests.Add((request.RequestUri!.AbsolutePath, QueryHelpers.ParseQuery(form)));
        HttpResponseMessage response = answer(Requests.Count);
        // As a network handler's answer does; the plugin checks where the answer came from.
        response.RequestMessage = request;
        return response;
    }
}
