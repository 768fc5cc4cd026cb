using System;
using System.Threading;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ZaldaRen.Service;

/// <summary>
/// The service's lifetime: holds the Service Control Manager over the start until the host
/// has started or begun stopping, asking for extra time to start and to stop.
/// </summary>
internal sealed class ReadyGatedLifetime : WindowsServiceLifetime
{
    internal static readonly TimeSpan StartAllowance = TimeSpan.FromSeconds(90);
    internal static readonly TimeSpan StopAllowance = TimeSpan.FromSeconds(60);
    private readonly IHostApplicationLifetime applicationLifetime;

    public ReadyGatedLifetime(IHostEnvironment environment, IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory, IOptions<HostOptions> hostOptions, IOptions<WindowsServiceLifetimeOptions> serviceOptions)
        : base(environment, applicationLifetime, loggerFactory, hostOptions, serviceOptions)
    {
        this.applicationLifetime = applicationLifetime;
    }

    protected override void OnStart(string[] args)
    {
        // More time is requested before the host starts, so the service manager does not give up
        // while startup work runs.
        RequestAdditionalTime(StartAllowance);
        base.OnStart(args);
        // The wait ends when the host has started, when it begins stopping, or after 90 seconds,
        // whichever comes first. A stop during startup therefore never holds the service manager
        // for the full allowance.
        WaitHandle.WaitAny(new[] { applicationLifetime.ApplicationStarted.WaitHandle,
                                   applicationLifetime.ApplicationStopping.WaitHandle }, StartAllowance);
    }

    protected override void OnStop()
    {
        // More time is requested before the base stop, so a shutdown taking up to 60 seconds is
        // not cut short.
        RequestAdditionalTime(StopAllowance);
        base.OnStop();
    }
}
