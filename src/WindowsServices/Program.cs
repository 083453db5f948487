/*
 * Entry point that builds a generic host able to run as a Windows service under the name
 * HHLPSSWindowsService. Configuration adds appsettings.local.json, which is seeded from a template
 * on first run. Logging gets a remote provider. Service registration adds the two workers and the
 * API clients, as WCF proxies or gRPC services depending on IsWCF in the "HHLPSS-API" section, and
 * then the hosted service that drives the workers.
 */
using DALRIVIK.Lead.HHLPSS.Service.Contract;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Dynamic;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Models;
using DALRIVIK.Lead.HHLPSS.Service.Proxy;
using DALRIVIK.Lead.HHLPSS.Service.Proxy.ServiceFactory;
using DALRIVIK.Lead.HHLPSS.Service.Proxy.v1;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;

namespace DALRIVIK.Lead.HHLPSS.WindowsService;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        try
        {
            await StartApplication(args);
        }
        catch (Exception e)
        {
            // Startup or run failures are only written to the console, and Main then returns
            // normally.
            Console.WriteLine(e);
        }
    }

    private static async Task StartApplication(string[] args)
    {
        var hostBuilder = CreateHostBuilder(args)
            .ConfigureLogging(lb =>
            {
                // TryAddEnumerable skips the add if this provider type is already registered.
                lb.Services.TryAddEnumerable(
                    ServiceDescriptor.Singleton<ILoggerProvider, HHLPSSRemoteLoggerProvider>());
                LoggerProviderOptions.RegisterProviderOptions
                    <HHLPSSLoggerOptions, HHLPSSRemoteLoggerProvider>(lb.Services);
            })
            .ConfigureServices(ConfigureServices);

        using var host = hostBuilder.Build();
        await host.RunAsync();
    }

    private static void ConfigureServices(HostBuilderContext context, IServiceCollection services)
    {
        services.AddScoped<AlertTimerService>();
        services.AddScoped<ELRMonitor>();

        var apiSection = context.Configuration.GetSection("HHLPSS-API");
        services.AddOptions<ConfigApi>()
            .Bind(apiSection)
            .Configure<IConfiguration>((c, r) => { });
        // Get returns null when the section is absent, and the null-forgiving access below then
        // throws.
        var apiCfg = apiSection.Get<ConfigApi>();


        if (apiCfg!.IsWCF)
        {
            Console.WriteLine("Using WCF to connect to API");
            services.AddScoped<IRemoteLoggerService, LoggerProxy>();
            services.AddScoped<IAppConfigurationSimple, AppConfigurationProxyV2<ConfigApi>>();
            services.AddScoped<Service.Contract.Alerts.IAlertEmailService, Service.Proxy.Alerts.AlertEmailProxy>();
            services.AddScoped<IMembershipService, MembershipProxy>();
            services.AddScoped<IEmailService, EmailProxy>();
            services.AddScoped<IHHLPSSAlertService, AlertServiceProxy>();
            services.AddScoped<IHHLPSSAlertServiceSql, HHLPSSAlertServiceSqlProxy>();
            // Registered only on the WCF path.
            services.AddSingleton<DefaultBindings>();
        }
        else
        {
            // The gRPC path registers its channel and clients through the factory instead of the
            // proxies above.
            GrpcChannelFactory.AddGrpcChannel(services);
            GrpcChannelFactory.AddGrpcServices(services,
                ServiceConsumedBy.WindowsService, true, apiCfg);
        }

        services.AddHostedService<HHLPSSSvcHost>();
    }

    private static IHostBuilder CreateHostBuilder(string[] args)
    {
        var folder = new FileInfo(typeof(Program).Assembly.Location).Directory!.FullName;

        var fileLocal = Path.Combine(folder, "appsettings.local.json");
        var fileTemplate = Path.Combine(folder, "appsettings.template.json");

        // With overWrite false, an existing local file is left in place; the template is copied
        // only when the local file is missing.
        var overWrite = false;
        if ((!File.Exists(fileLocal) || overWrite) && File.Exists(fileTemplate))
        {
            try
            {
                // An IOException, for example when the file appears between the check and the
                // copy, is ignored; the file is optional when loaded below.
                File.Copy(fileTemplate, fileLocal, overWrite);
            }
            catch (IOException)
            {
                // ignored
            }
        }


        return Host.CreateDefaultBuilder(args)
            .ConfigureAppConfiguration(cfg =>
            {
                // Optional and reloaded on change; added after the default sources, so its values
                // override appsettings.json, environment variables and command-line arguments.
                cfg.AddJsonFile(fileLocal, true, true);
            })
            .UseWindowsService(opt => { opt.ServiceName = "HHLPSSWindowsService"; });
    }
}
