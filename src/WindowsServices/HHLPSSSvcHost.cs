/*
 * Hosted service that starts the alert and ELR workers and waits until both of their tasks and a
 * stop signal complete. Both workers complete their tasks in cancellation callbacks, so the wait
 * ends at shutdown. Any exception is logged, written to the event log, and the process exits with
 * code 1.
 */
using DALRIVIK.Lead.HHLPSS.Service.Proxy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DALRIVIK.Lead.HHLPSS.WindowsService;

internal class HHLPSSSvcHost : BackgroundService
{
    public ILogger<HHLPSSSvcHost> Logger;
    public AlertTimerService AlertTimerService { get; }
    public ELRMonitor ElrMonitor { get; }

    public HHLPSSSvcHost(ILogger<HHLPSSSvcHost> logger, AlertTimerService alertTimer, ELRMonitor elrMonitor, IConfiguration configuration)
    {
        Logger = logger;
        AlertTimerService = alertTimer;
        ElrMonitor = elrMonitor;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            var stopServer = new TaskCompletionSource<bool>();
            // Completes when the host signals shutdown, keeping ExecuteAsync alive until then.
            stoppingToken.Register(s => ((TaskCompletionSource<bool>)s!).SetResult(true), stopServer);

            Task[] tasks = new[]
            {
                AlertTimerService.Start(stoppingToken),
                ElrMonitor.Start(stoppingToken),
                stopServer.Task
            };


            // A worker that returned an already completed task, such as disabled alerts, does not
            // hold this up.
            await Task.WhenAll(tasks);
        }
        catch (Exception e)
        {
            Logger.LogCritical("HHLPSS Windows Service failed due to {0}", e);

            EventLogService.CriticalWriteUnhandled(e);
            Environment.Exit(1);
        }
    }
}
