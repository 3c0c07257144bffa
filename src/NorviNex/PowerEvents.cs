using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorviNex;

/// <summary>Power transitions the service lifetime announces, surfaced as events so the engine
/// code can subscribe without Infra needing to know it.</summary>
public static class PowerEvents
{
    /// <summary>Machine returned to service. <paramref name="how"/> is "automatic" or "user".
    /// A failing handler is logged; the service must outlive anything it notifies.</summary>
    public static event Action<string>? Resumed;

    internal static void RaiseResumed(string how)
    {
        // A throwing handler stops the remaining subscribers of the multicast delegate; the
        // exception is only logged, never rethrown to the service lifetime.
        try { Resumed?.Invoke(how); }
        catch (Exception e) { Log.Warn("Power: resume handler failed: " + e.Message); }
    }

    /// <summary>Going to sleep. Raised synchronously from the suspend notification, before the
    /// host halts, so owned state can be handed back while writes still work. A failing handler
    /// is logged.</summary>
    public static event Action? Suspending;

    internal static void RaiseSuspending()
    {
        // Same rule as RaiseResumed: a fault is logged, and subscribers after the failing one are
        // not invoked.
        try { Suspending?.Invoke(); }
        catch (Exception e) { Log.Warn("Power: suspend handler failed: " + e.Message); }
    }
}

/// <summary>
/// The service lifetime, plus power events. With the default CanHandlePowerEvent=false the host
/// never sees power notifications; enabling it here lets the engine react to sleep and resume.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class PowerAwareServiceLifetime : WindowsServiceLifetime
{
    public PowerAwareServiceLifetime(IHostEnvironment environment, IHostApplicationLifetime applicationLifetime,
                                     ILoggerFactory loggerFactory, IOptions<HostOptions> optionsAccessor,
                                     IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
    {
        // Without this, OnPowerEvent below never fires at all.
        CanHandlePowerEvent = true;
    }

    /// <summary>
    /// Handlers run synchronously before base is called, so suspend work completes before the
    /// host's own suspend handling.
    /// </summary>
    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
        // Other statuses raise no event and go straight to the base handling.
        switch (powerStatus)
        {
            case PowerBroadcastStatus.Suspend:
                Log.Info("Power: suspending (the BIOS drives the fans while asleep).");
                PowerEvents.RaiseSuspending();
                break;
            case PowerBroadcastStatus.ResumeAutomatic:
                PowerEvents.RaiseResumed("automatic");
                break;
            case PowerBroadcastStatus.ResumeSuspend:
                PowerEvents.RaiseResumed("user");
                break;
        }
        // The base result is what is returned to the service controller for every status.
        return base.OnPowerEvent(powerStatus);
    }
}
