/*
 * Registers code-first gRPC clients for dependency injection. One GrpcChannel singleton is shared,
 * and each contract gets a singleton client that is created from that channel on first resolution.
 * AddGrpcChannel must also be called, because every client resolves the channel.
 */
using DALRIVIK.Lead.HHLPSS.Service.Contract;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Alerts;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Dynamic;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Models;
using Grpc.Net.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ProtoBuf.Grpc.Client;

namespace DALRIVIK.Lead.HHLPSS.Service.Proxy.ServiceFactory;

public static class GrpcChannelFactory
{
    public static void AddGrpcChannel(IServiceCollection services) =>
        services.AddSingleton(sp => GrpcChannel.ForAddress(sp.GetRequiredService<IOptions<ConfigApi>>().Value.Url));

    public static void AddGrpcServices(IServiceCollection services, ServiceConsumedBy consumedBy, bool remoteLogger,
        ConfigApi config)
    {
        Console.WriteLine($"Using gRPC to connect to API at {config.Url} for {consumedBy}");
        AddClient<IAppConfigurationSimple>(services);
        AddClient<IAlertEmailService>(services);
        AddClient<IHHLPSSAlertServiceSql>(services);
        // Without the flag, no IRemoteLoggerService client is added.
        if (remoteLogger) AddClient<IRemoteLoggerService>(services);
    }

    private static void AddClient<T>(IServiceCollection services) where T : class =>
        services.AddSingleton(sp => sp.GetRequiredService<GrpcChannel>().CreateGrpcService<T>());
}
