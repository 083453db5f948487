/*
 * Names the kind of host consuming the services; AddGrpcServices prints it at registration.
 */
namespace DALRIVIK.Lead.HHLPSS.Service.Contract.Dynamic;

public enum ServiceConsumedBy
{
    WindowsService
}
