/*
 * WCF client for the alert mail contract: DefaultBindings builds the endpoint as the configured
 * base Url plus "/AlertEmailService.svc", and the call is forwarded unchanged over the channel.
 */
using System.ServiceModel;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Alerts;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Models;
using Microsoft.Extensions.Options;

namespace DALRIVIK.Lead.HHLPSS.Service.Proxy.Alerts;

public class AlertEmailProxy : ClientBase<IAlertEmailService>, IAlertEmailService
{
    public AlertEmailProxy(DefaultBindings bindings, IOptions<ConfigApi> config)
        : base(bindings.Binding, bindings.AddressOf<IAlertEmailService>(config.Value))
    {
    }

    public void SendUnemailedAlerts() => Channel.SendUnemailedAlerts();
}
