/*
 * End-to-end tests that start the API and the Windows service as dotnet processes in a fresh temp
 * folder. They check effects on disk: a marker written by the runner script, mail files in the
 * pickup folder, and lines in the API's log file. Two tests drive AlertTimerService in-process
 * instead, once through the WCF proxies on the SOAP port and once through gRPC clients. Every wait
 * goes through Until, and Dispose kills what is still running before deleting the folder.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using DALRIVIK.Lead.HHLPSS.Service.Contract;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Dynamic;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Enums;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Models;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Requests;
using DALRIVIK.Lead.HHLPSS.Service.Proxy;
using DALRIVIK.Lead.HHLPSS.Service.Proxy.Alerts;
using DALRIVIK.Lead.HHLPSS.Service.Proxy.ServiceFactory;
using DALRIVIK.Lead.HHLPSS.Service.Proxy.v1;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace DALRIVIK.Lead.HHLPSS.WindowsService.Tests;

public sealed class ServiceTests : IDisposable
{
    private const int SoapPort = 5180, GrpcPort = 5181;
    private readonly string dir = Directory.CreateTempSubdirectory("hhlpss").FullName;
    private readonly List<Process> processes = new();

    private string Alerts => Path.Combine(dir, "alerts");
    /// <summary>
    /// Counts mails dropped in the pickup folder; the count is zero before the folder exists.
    /// </summary>
    private int Mails => Directory.Exists(dir + "/mail") ? Directory.GetFiles(dir + "/mail").Length : 0;

    [DllImport("libc")]
    private static extern int kill(int pid, int signal);

    [Fact]
    public void ServiceRunsRunnerEmailsWaitingAlertLogsRemotelyAndStopsOnSigterm()
    {
        var runner = dir + "/runner.sh";
        File.WriteAllText(runner, $"#!/bin/sh\necho ran > {dir}/marker\n");
        // The script needs execute permission to be launched as the runner.
        File.SetUnixFileMode(runner, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        StartApi($"--AppConfig:ELRRunnerLocation={runner}");
        // The alert is written before the service starts, so the single expected mail comes from
        // an alert already waiting.
        File.WriteAllText(Path.Combine(Alerts, "waiting"), "lead level high");

        var service = StartService();
        Assert.True(Until(() => File.Exists(dir + "/marker") && Mails == 1));
        // Only the API's Log operation writes api.log, so this line proves the service logged
        // remotely.
        Assert.True(Until(() => File.Exists(dir + "/api.log") && File.ReadAllText(dir + "/api.log").Contains("ELR Runner location: " + runner)));
        // Signal 15 is SIGTERM; the service must then exit within ten seconds.
        kill(service.Id, 15);
        Assert.True(service.WaitForExit(10000));
    }

    [Fact]
    public void ServiceExitsWithOneWhenRunnerIsMissing()
    {
        StartApi($"--AppConfig:ELRRunnerLocation={dir}/missing.sh");
        var service = StartService();
        Assert.True(service.WaitForExit(30000));
        Assert.Equal(1, service.ExitCode);
    }

    [Fact]
    public void WcfTimerEmailsAlertsOnlyWhenEnabled()
    {
        var config = Options.Create(new ConfigApi { Url = $"http://127.0.0.1:{SoapPort}" });
        var bindings = new DefaultBindings();
        AlertTimerService Create() => new(new HHLPSSAlertServiceSqlProxy(bindings, config), NullLogger<AlertTimerService>.Instance,
            new AppConfigurationProxyV2<ConfigApi>(bindings, config), new AlertEmailProxy(bindings, config));

        // With SMTPNotificationEnabled=false, Start must return an already completed task and send
        // nothing within a second.
        var api = StartApi("--AppConfig:SMTPNotificationEnabled=false");
        File.WriteAllText(Path.Combine(Alerts, "a1"), "one");
        Assert.True(Create().Start(CancellationToken.None).IsCompleted);
        Thread.Sleep(1000);
        Assert.Equal(0, Mails);
        api.Kill();
        api.WaitForExit();

        // A fresh API without that override. Mails is read right after Start, so the waiting alert
        // a1 must be mailed before Start returns.
        StartApi();
        Create().Start(CancellationToken.None);
        Assert.Equal(1, Mails);
        File.WriteAllText(Path.Combine(Alerts, "a2"), "two");
        Assert.True(Until(() => Mails == 2));
    }

    [Fact]
    public void GrpcSqlNotificationsEmailArrivingAlertsUntilStopped()
    {
        // An empty ELRRunnerLocation makes GetByKey return Error "No value for ELRRunnerLocation",
        // which the final assertion expects as an exception.
        StartApi("--AppConfig:UseSqlForNotifications=true", "--AppConfig:ELRRunnerLocation=");
        var config = new ConfigApi { Url = $"http://127.0.0.1:{GrpcPort}" };
        // AlertTimerService is registered scoped but resolved from the root provider.
        var services = new ServiceCollection().AddLogging().AddScoped<AlertTimerService>().AddSingleton(Options.Create(config));
        GrpcChannelFactory.AddGrpcChannel(services);
        GrpcChannelFactory.AddGrpcServices(services, ServiceConsumedBy.WindowsService, false, config);
        using var provider = services.BuildServiceProvider();

        var alerts = provider.GetRequiredService<AlertTimerService>();
        var running = alerts.Start(CancellationToken.None);
        File.WriteAllText(Path.Combine(Alerts, "now"), "x");
        Assert.True(Until(() => Mails == 1));
        // After Stop the task must be finished, and a new alert must stay unmailed.
        alerts.Stop();
        Assert.True(running.IsCompleted);
        File.WriteAllText(Path.Combine(Alerts, "later"), "y");
        Thread.Sleep(1000);
        Assert.Equal(1, Mails);

        Assert.Throws<RemoteServiceOtherException>(() => provider.GetRequiredService<IAppConfigurationSimple>()
            .GetByKey(AppConfigKeys.ELRRunnerLocation.ToSimpleRequest()).CheckErrorAndThrow());
    }

    private Process StartApi(params string[] settings)
    {
        // For a repeated key, the later command-line value wins, so the settings passed in replace
        // these defaults.
        var api = Start("HHLPSSApi.dll", [$"--Kestrel:Endpoints:Soap:Url=http://127.0.0.1:{SoapPort}",
            $"--Kestrel:Endpoints:Grpc:Url=http://127.0.0.1:{GrpcPort}", $"--Alerts:Folder={Alerts}",
            $"--Alerts:PickupFolder={dir}/mail", $"--Alerts:LogFile={dir}/api.log", "--AppConfig:NextElementQueryDelay=300", ..settings]);
        // Returns once both ports accept connections; the API creates the alerts folder before
        // listening, so callers can write alerts at once.
        Assert.True(Until(() => Listening(SoapPort) && Listening(GrpcPort)));
        return api;
    }

    private Process StartService()
    {
        // Points HHLPSS-API at the gRPC port through appsettings.local.json, in the directory
        // WindowsServices.dll is started from.
        File.WriteAllText(AppContext.BaseDirectory + "appsettings.local.json",
            $$"""{"HHLPSS-API": {"Url": "http://127.0.0.1:{{GrpcPort}}"} }""");
        return Start("WindowsServices.dll");
    }

    private Process Start(string dll, params string[] args)
    {
        var process = Process.Start(new ProcessStartInfo("dotnet", [AppContext.BaseDirectory + dll, ..args]) { WorkingDirectory = dir })!;
        processes.Add(process);
        return process;
    }

    private static bool Listening(int port)
    {
        try
        {
            new TcpClient("127.0.0.1", port).Dispose();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static bool Until(Func<bool> condition)
    {
        // Polls up to 150 times at 100 ms, about 15 seconds, then checks once more, so a condition
        // met during the last sleep still counts.
        for (var i = 0; i < 150 && !condition(); i++) Thread.Sleep(100);
        return condition();
    }

    public void Dispose()
    {
        // Survivors are killed first, since they run in the folder and may still write to it.
        foreach (var process in processes.Where(p => !p.HasExited))
        {
            process.Kill();
            process.WaitForExit();
        }
        Directory.Delete(dir, true);
    }
}
