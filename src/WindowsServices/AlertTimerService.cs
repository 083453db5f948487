/*
 * Sends e-mail for alerts that have not been e-mailed yet, either on a repeating timer or by
 * switching on SQL-side notifications, as configuration chooses. The constructor sends any backlog
 * at once when SMTP notifications are enabled. Start reads the enabled and SQL flags, picks a
 * mode, and returns a task that stays pending until the stopping token fires. Stop runs from that
 * token's callback, stops SQL notifications and completes the task that Start handed out.
 */
using DALRIVIK.Lead.HHLPSS.Service.Contract;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Alerts;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Enums;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Requests;
using DALRIVIK.Lead.HHLPSS.Service.Proxy;
using Microsoft.Extensions.Logging;
using Timer = System.Timers.Timer;

namespace DALRIVIK.Lead.HHLPSS.WindowsService;

internal sealed class AlertTimerService
{
    /// <summary>
    /// Created only by EnableTimer, so it stays null in SQL mode or when alerts are disabled.
    /// </summary>
    private Timer? emailTimer;

    public IHHLPSSAlertServiceSql SqlAlertNotification { get; }
    public ILogger<AlertTimerService> LoggerService { get; }
    public IAppConfigurationSimple AppConfig { get; }
    public IAlertEmailService AlertEmailService { get; }

    public AlertTimerService(IHHLPSSAlertServiceSql sqlAlertNotifications,
        ILogger<AlertTimerService> logger,
        IAppConfigurationSimple appConfig,
        IAlertEmailService alertEmailService)
    {
        LoggerService = logger;
        SqlAlertNotification = sqlAlertNotifications;
        AppConfig = appConfig;
        AlertEmailService = alertEmailService;
        try
        {
            // A null or unparsable value counts as disabled, and the backlog is sent during
            // construction, before Start runs.
            if (bool.TryParse(AppConfig.GetByKey(AppConfigKeys.SMTPNotificationEnabled.ToSimpleRequest()).CheckErrorAndThrow().AppValue, out var enabled) && enabled)
                AlertEmailService.SendUnemailedAlerts();
        }
        catch (RemoteServiceOtherException)
        {
            // The exception is passed on unchanged, so resolving this service fails.
            throw;
        }
    }

    public CancellationToken StoppingToken { get; private set; }
    public TaskCompletionSource<bool>? CompletionStatus { get; private set; }

    internal Task Start(CancellationToken stoppingToken)
    {
        StoppingToken = stoppingToken;
        // A new source per Start; Stop completes it, and a second SetResult on the same source
        // would throw.
        CompletionStatus = new TaskCompletionSource<bool>();
        // If the token is already cancelled, Stop runs synchronously right here, before any
        // configuration is read.
        StoppingToken.Register(Stop);

        try
        {
            // The placeholder only makes the log readable; it fails bool.TryParse below and so
            // counts as disabled.
            var enabledStr =  AppConfig.GetByKey(AppConfigKeys.SMTPNotificationEnabled.ToSimpleRequest()).CheckErrorAndThrow().AppValue ?? "<NOT SET>";
            var useSql = AppConfig.GetByKey(AppConfigKeys.UseSqlForNotifications.ToSimpleRequest()).CheckErrorAndThrow().AppValue;

            LoggerService.LogInformation("Alert are enabled = {status}. Using SQL for Alerts {sql}", enabledStr, useSql);
            
            if (!bool.TryParse(enabledStr, out var enabled) || !enabled)
            {
                // The caller's wait does not include this service, but the Stop registration above
                // still completes CompletionStatus on cancellation.
                return Task.CompletedTask; //Skip all other work if not enabled
            }
            var sql = bool.TryParse(useSql, out var bSql) && bSql;
            if (sql)
            {
                // A false result is only logged; the returned task still waits for cancellation.
                var ret = SqlAlertNotification.EnableNotifications().CheckErrorAndThrow();
                if (ret)
                {
                    LoggerService.LogInformation("Started AlertTimer using SQL notifications");
                }
                else
                {
                    LoggerService.LogError("Failed to start AlertTimer service using SQL notifications due to insufficient permissions");
                }
            }
            else
            {
                EnableTimer();
            }

           
        }
        catch (Exception ex)
        {
            // Start runs synchronously, so the rethrown exception reaches the host's caller
            // directly.
            LoggerService.LogError("Failed to initialize AlertTimerService {}", ex);
            throw;
        }

        return CompletionStatus.Task;
    }

    internal void EnableTimer()
    {
        var nextElementVal = AppConfig.GetByKey(AppConfigKeys.NextElementQueryDelay.ToSimpleRequest()).CheckErrorAndThrow().AppValue;

        // The value is in milliseconds and double.Parse throws on null or non-numeric text; e.g.
        // "30000" gives a 30 s interval, logged as 30.
        var intervalMilliSeconds = double.Parse(nextElementVal);

        //Value of 0 or less means Disabled
        if (intervalMilliSeconds > 0.0)
        {
            emailTimer = new Timer { Interval = intervalMilliSeconds };

            // Elapsed is raised on a thread-pool thread and repeats each interval, so a send that
            // outlasts the interval can overlap the next one.
            emailTimer.Elapsed += (o, e) => { AlertEmailService.SendUnemailedAlerts(); };
            emailTimer.Start();
            LoggerService.LogInformation("Started AlterTimer with a query every {sleepTimeSec} seconds", intervalMilliSeconds / 1000.0);
        }
        else
        {
            LoggerService.LogInformation("Not enabling the AlterTimer as the notification interval was set to either 0 or a negative value");
        }
    }

    internal void Stop()
    {
        // Called in every mode, including timer mode and the disabled case.
        SqlAlertNotification.StopNotifications();
        CompletionStatus?.SetResult(true);
    }
}
