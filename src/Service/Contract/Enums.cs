/*
 * Keys for remote configuration lookups, and numbered ids for the ELR monitor's log events.
 */
using Microsoft.Extensions.Logging;

namespace DALRIVIK.Lead.HHLPSS.Service.Contract.Enums;

public enum AppConfigKeys
{
    ELRRunnerLocation,
    SMTPNotificationEnabled,
    UseSqlForNotifications,
    NextElementQueryDelay
}

public enum HHLPSSEventIds
{
    ELRMonitorStarting = 1,
    ELRMonitorStarted,
    ELRMonitorStopping,
    ELRMonitorStopped,
    ELRMonitorTimeout
}

public static class HHLPSSEventIdsExtensions
{
    /// <summary>
    /// Pairs the number with the member name, e.g. ELRMonitorStarted becomes EventId(2,
    /// "ELRMonitorStarted"), because numbering starts at 1.
    /// </summary>
    public static EventId ToId(this HHLPSSEventIds id) => new((int)id, id.ToString());
}
