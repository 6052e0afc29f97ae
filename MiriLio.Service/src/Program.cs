using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace MiriLio.Service;

public static class Program
{
    public static async Task Main(string[] args)
    {
        // Cleanup path: remove the kill switch and exit.
        if (args.Contains("--clear-kill-switch", StringComparer.OrdinalIgnoreCase))
        {
            // Returns before the single-instance mutex, so this path can run beside a live
            // service.
            Environment.ExitCode = KillSwitch.ClearFromCommandLine();
            return;
        }

        var console = args.Contains("--console", StringComparer.OrdinalIgnoreCase);

        // One instance only.
        using var instance = new Mutex(true, "Global\\MiriLioTunnelService", out var first);
        if (!first)
        {
            ServiceLog.Write("another instance is already running — exiting");
            return;
        }

        ServiceLog.Write("service starting (" + (console ? "console" : "service") + " mode)");

        var killSwitch = new KillSwitch();
        // Bounded, so stale cleanup cannot wedge startup.
        if (!Task.Run(killSwitch.RemoveStale).Wait(TimeSpan.FromSeconds(10)))
            ServiceLog.Write("kill switch: stale cleanup still running after 10s — continuing");

        using var tunnel = new TunnelHost(killSwitch);
        // After the stale cleanup above, so the two do not run at the same time.
        tunnel.BeginStartupCleanup();

        var pipe = new PipeServer(tunnel, killSwitch);
        try
        {
            // Started before the host is built, so commands can arrive before the hosted service
            // runs.
            pipe.Start();

            // TunnelLifetime releases the kill switch and stops the tunnel when the host shuts down.
            var builder = Host.CreateApplicationBuilder(args);

            builder.Services.AddSingleton(tunnel);
            builder.Services.AddHostedService(_ => new TunnelLifetime(tunnel, killSwitch));

            if (!console)
                builder.Services.AddWindowsService(o => o.ServiceName = "MiriLioTunnel");

            var host = builder.Build();
            await host.RunAsync();
            ServiceLog.Write("service stopped");
        }
        finally
        {
            // Runs after the host has stopped, so the pipe stays open while TunnelLifetime tears
            // the tunnel down.
            await pipe.DisposeAsync();
        }
    }
}

/// <summary>Tears the tunnel down when the host stops.</summary>
internal sealed class TunnelLifetime(TunnelHost tunnel, KillSwitch killSwitch) : IHostedService
{
    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;

    public async Task StopAsync(CancellationToken ct)
    {
        ServiceLog.Write("service stopping — releasing the kill switch and tearing down the tunnel");

        // Release the kill switch before tearing the tunnel down.
        killSwitch.Shutdown();

        await tunnel.StopAsync(ct).ConfigureAwait(false);
    }
}
