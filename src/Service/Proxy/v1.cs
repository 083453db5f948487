/*
 * WCF client proxies, one per remote contract. Each is built on the shared DefaultBindings and
 * addressed from the configured API Url. Every operation forwards straight to ClientBase's
 * Channel, so faults reach the caller unchanged.
 */
using System.ServiceModel;
using DALRIVIK.Lead.HHLPSS.Service.Contract;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Enums;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Models;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Requests;
using Microsoft.Extensions.Options;

namespace DALRIVIK.Lead.HHLPSS.Service.Proxy.v1;

public class LoggerProxy : ClientBase<IRemoteLoggerService>, IRemoteLoggerService
{
    public LoggerProxy(DefaultBindings bindings, IOptions<ConfigApi> config)
        : base(bindings.Binding, bindings.AddressOf<IRemoteLoggerService>(config.Value))
    {
    }

    public void Log(LogEntry entry) => Channel.Log(entry);
}

/// <summary>
/// The type parameter lets the endpoint come from any options type derived from ConfigApi, not only
/// ConfigApi itself.
/// </summary>
public class AppConfigurationProxyV2<T> : ClientBase<IAppConfigurationSimple>, IAppConfigurationSimple where T : ConfigApi
{
    public AppConfigurationProxyV2(DefaultBindings bindings, IOptions<T> config)
        : base(bindings.Binding, bindings.AddressOf<IAppConfigurationSimple>(config.Value))
    {
    }

    public ServiceResponse<AppConfiguration> GetByKey(SimpleRequest<AppConfigKeys> request) => Channel.GetByKey(request);
}

public class HHLPSSAlertServiceSqlProxy : ClientBase<IHHLPSSAlertServiceSql>, IHHLPSSAlertServiceSql
{
    public HHLPSSAlertServiceSqlProxy(DefaultBindings bindings, IOptions<ConfigApi> config)
        : base(bindings.Binding, bindings.AddressOf<IHHLPSSAlertServiceSql>(config.Value))
    {
    }

    /// <summary>
    /// Returns the server's response as is; callers check Value or Error themselves.
    /// </summary>
    public ServiceResponse<bool> EnableNotifications() => Channel.EnableNotifications();

    public void StopNotifications() => Channel.StopNotifications();
}

public class MembershipProxy : IMembershipService;

public class EmailProxy : IEmailService;

public class AlertServiceProxy : IHHLPSSAlertService;
