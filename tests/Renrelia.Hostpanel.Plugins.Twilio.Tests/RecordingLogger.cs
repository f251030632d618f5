using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Twilio.Application;

namespace Renrelia.Hostpanel.Plugins.Twilio.Tests;

/// <summary>Keeps what the plugin logs, so a test can read what an operator would see.</summary>
internal sealed class RecordingLogger : ILogger<TwilioNotificationPlugin>
{
    public List<(LogLevel Level, string Text)> Entries { get; } = [];

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Entries.Add((logLevel, formatter(state, exception)));
}
