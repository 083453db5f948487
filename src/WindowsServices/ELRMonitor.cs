/*
 * Runs an external executable, whose path comes from configuration, over and over without overlap.
 * A one-shot timer fires 100 ms after Start. Each run is waited on until it ends or is killed at
 * the time limit, and then the timer is re-armed for DelayBetweenScans. Dispose runs when the
 * stopping token fires: it waits for any running process, disposes the timer and completes the
 * task Start returned.
 */
using System.Diagnostics;
using DALRIVIK.Lead.HHLPSS.Service.Contract;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Enums;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Requests;
using Microsoft.Extensions.Logging;

namespace DALRIVIK.Lead.HHLPSS.WindowsService;

internal class ELRMonitor : IDisposable
{
    /// <summary>
    /// Zero or negative means the run is waited on with no limit.
    /// </summary>
    public int MaxRunTimeMilliSeconds { get; set; } = -1;
    /// <summary>
    /// 60000 ms, counted from the end of one run to the start of the next.
    /// </summary>
    public int DelayBetweenScans { get; set; } = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;

    private Timer? elrScanner;

    public FileInfo? ELRRunner { get; private set; }
    public ILogger<ELRMonitor> Logger { get; }
    public IAppConfigurationSimple AppConfigSvc { get; }


    public bool IsDisposed { get; private set; }

    public ELRMonitor(IAppConfigurationSimple appConfig, ILogger<ELRMonitor> logger)
    {
        AppConfigSvc = appConfig;
        Logger = logger;
        try
        {
            // Failures are only logged, so construction succeeds and ELRRunner stays null.
            ELRRunner = new FileInfo(AppConfigSvc.GetByKey(AppConfigKeys.ELRRunnerLocation.ToSimpleRequest()).CheckErrorAndThrow().AppValue!); 
            logger.LogInformation("ELR Runner location: " + ELRRunner.FullName);
        }
        catch (Exception e)
        {
            logger.LogCritical($"Failed to start {nameof(ELRMonitor)} due to {e}");
        }
    }

    public CancellationToken StoppingToken { get; private set; }
    public TaskCompletionSource<bool>? CompletionStatus { get; private set; }

    public Task Start(CancellationToken stoppingToken)
    {
        StoppingToken = stoppingToken;
        CompletionStatus = new TaskCompletionSource<bool>();
        StoppingToken.Register(Dispose);

        // A missing executable throws out of Start, into the host's catch.
        if (!ELRRunner!.Exists)
        {
            var ex = new FileNotFoundException("Failed to find ELR Runner at: " + ELRRunner.FullName);
            Logger.LogCritical(ex.ToString());
            throw ex;
        }

        Logger.LogInformation(HHLPSSEventIds.ELRMonitorStarting.ToId(), "Starting HHLPSS ELR Monitor");
        // Period Infinite makes the timer fire once; LaunchELRScanner re-arms it after each run.
        elrScanner = new Timer(o => { LaunchELRScanner(); }, null, 100, Timeout.Infinite);
        Logger.LogInformation(HHLPSSEventIds.ELRMonitorStarted.ToId(), "HHLPSS ELR Monitor successfuly started");
        return CompletionStatus.Task;
    }

    public void Dispose()
    {
        if (IsDisposed) return;
        IsDisposed = true;

        // Blocks until the current run exits on its own; the process is not killed here.
        ActiveRunner?.WaitForExit();
        Logger.LogWarning(HHLPSSEventIds.ELRMonitorStopping.ToId(), "Stopping HHLPSS-ELRService");
        elrScanner?.Dispose();

        Logger.LogInformation(HHLPSSEventIds.ELRMonitorStopped.ToId(), "HHLPSS-ELRService stopped");
        CompletionStatus?.SetResult(true);
    }

    private Process? ActiveRunner { get; set; }

    private void LaunchELRScanner()
    {
        try
        {
            var psInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                FileName = ELRRunner!.FullName,
                WorkingDirectory = ELRRunner.Directory!.FullName,
                UseShellExecute = false
            };

            Process proc = new Process { StartInfo = psInfo };

            // Kept so Dispose can wait for the running process.
            ActiveRunner = proc;

            proc.Start();
            if (MaxRunTimeMilliSeconds > 0)
            {
                // E.g. 600000 lets a run go 10 minutes before it is killed.
                var exited = proc.WaitForExit(MaxRunTimeMilliSeconds);
                if (!exited)
                {
                    Logger.LogWarning(HHLPSSEventIds.ELRMonitorTimeout.ToId(),
                        "Timeout reached for ELR Runner processing. Killing process");
                    proc.Kill();
                }
            }
            else
            {
                proc.WaitForExit();
            }
        }
        catch (Exception e)
        {
            Logger.LogError($"ELRRunner failed to run {e}");
        }

        // Outside the try, so the next scan is scheduled even after a failed or killed run.
        ActiveRunner = null;
        // Again one-shot, so the next run starts only after this one finished.
        elrScanner!.Change(DelayBetweenScans, Timeout.Infinite);
    }
}
