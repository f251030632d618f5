using Renrelia.Hostpanel.Plugins.Twilio.Domain;

namespace Renrelia.Hostpanel.Plugins.Twilio.Tests;

/// <summary>Fires the plugin's backoff waits at once and keeps them; longer timers, such as the HTTP timeouts, run as usual.</summary>
internal sealed class InstantBackoff : TimeProvider
{
    public List<TimeSpan> Waits { get; } = [];

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
    {
        if (dueTime > RetryDelays.MaxDelay)
        {
            return base.CreateTimer(callback, state, dueTime, period);
        }

        Waits.Add(dueTime);
        return base.CreateTimer(callback, state, TimeSpan.Zero, period);
    }
}
