/*
 * Service contract exposing one parameterless, result-less operation to remote callers.
 */
using System.ServiceModel;

namespace DALRIVIK.Lead.HHLPSS.Service.Contract.Alerts;

[ServiceContract]
public interface IAlertEmailService
{
    [OperationContract]
    void SendUnemailedAlerts();
}
