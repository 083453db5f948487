/*
 * Declares the service contracts the proxies call and the ServiceResponse envelope many of them
 * return. The outcome of a call travels as a Value or an Error string. Callers unwrap it with
 * CheckErrorAndThrow, which turns any non-null Error into a RemoteServiceOtherException.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Enums;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Models;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Requests;

namespace DALRIVIK.Lead.HHLPSS.Service.Contract;

[ServiceContract]
public interface IAppConfigurationSimple
{
    [OperationContract]
    ServiceResponse<AppConfiguration> GetByKey(SimpleRequest<AppConfigKeys> request);
}

[ServiceContract]
public interface IHHLPSSAlertServiceSql
{
    [OperationContract]
    ServiceResponse<bool> EnableNotifications();

    [OperationContract]
    void StopNotifications();
}

[ServiceContract]
public interface IRemoteLoggerService
{
    [OperationContract]
    void Log(LogEntry entry);
}

public interface IMembershipService;

public interface IEmailService;

public interface IHHLPSSAlertService;

[DataContract]
public class ServiceResponse<T>
{
    [DataMember(Order = 1)]
    public T? Value { get; set; }

    [DataMember(Order = 2)]
    public string? Error { get; set; }

    /// <summary>
    /// Error alone decides success: an Error of "" still throws, while a null Error returns Value
    /// as is, even when Value itself is null.
    /// </summary>
    public T CheckErrorAndThrow() => Error == null ? Value! : throw new RemoteServiceOtherException(Error);
}

public class RemoteServiceOtherException : Exception
{
    public RemoteServiceOtherException(string message) : base(message)
    {
    }
}
