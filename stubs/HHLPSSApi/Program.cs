// Stand-in for the HHLPSS API server, which can't be had here: it serves the four contracts
// that the HHLPSS Windows Service calls, by SOAP (for the WCF proxies) and by code-first gRPC.
using System.Net.Mail;
using DALRIVIK.Lead.HHLPSS.Service.Contract;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Alerts;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Enums;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Models;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Requests;
using ProtoBuf.Grpc.Server;
using SoapCore;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddSoapCore();
builder.Services.AddSingleton<HHLPSSApi>();
var contracts = typeof(HHLPSSApi).GetInterfaces();
foreach (var contract in contracts) builder.Services.AddSingleton(contract, sp => sp.GetRequiredService<HHLPSSApi>());
builder.Services.AddCodeFirstGrpc();

var app = builder.Build();
foreach (var contract in contracts) app.UseSoapEndpoint(contract, $"/{contract.Name[1..]}.svc", new SoapEncoderOptions());
app.MapGrpcService<HHLPSSApi>();
app.Services.GetRequiredService<HHLPSSApi>(); // creates its folders before the first call
app.Run();

internal sealed class HHLPSSApi : IAppConfigurationSimple, IAlertEmailService, IHHLPSSAlertServiceSql, IRemoteLoggerService
{
    private readonly IConfiguration config;
    private readonly string alerts, sent, pickup, logFile;
    private FileSystemWatcher? watcher;

    public HHLPSSApi(IConfiguration config)
    {
        this.config = config;
        alerts = Path.GetFullPath(config["Alerts:Folder"]!);
        sent = Directory.CreateDirectory(Path.Combine(alerts, "sent")).FullName;
        pickup = Directory.CreateDirectory(config["Alerts:PickupFolder"]!).FullName;
        logFile = Path.GetFullPath(config["Alerts:LogFile"]!);
    }

    public ServiceResponse<AppConfiguration> GetByKey(SimpleRequest<AppConfigKeys> request)
    {
        var value = config[$"AppConfig:{request.Value}"];
        return string.IsNullOrEmpty(value)
            ? new() { Error = $"No value for {request.Value}" }
            : new() { Value = new() { AppValue = value } };
    }

    public void SendUnemailedAlerts()
    {
        lock (this)
        {
            using var smtp = new SmtpClient
                { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = pickup };
            foreach (var file in Directory.GetFiles(alerts))
            {
                var name = Path.GetFileName(file);
                smtp.Send(new MailMessage(config["Alerts:From"]!, config["Alerts:To"]!, name, File.ReadAllText(file)));
                File.Move(file, Path.Combine(sent, name), true);
            }
        }
    }

    public ServiceResponse<bool> EnableNotifications()
    {
        try
        {
            StopNotifications();
            watcher = new FileSystemWatcher(alerts);
            watcher.Changed += (_, _) => SendUnemailedAlerts();
            watcher.EnableRaisingEvents = true;
            return new() { Value = true };
        }
        catch (Exception e) when (e is IOException or ArgumentException)
        {
            return new() { Value = false };
        }
    }

    public void StopNotifications()
    {
        watcher?.Dispose();
        watcher = null;
    }

    public void Log(LogEntry entry)
    {
        lock (logFile) File.AppendAllText(logFile, $"{entry.Level} {entry.Category}: {entry.Message}{Environment.NewLine}");
    }
}
