/*
 * Plain settings and data-contract payloads: where the API lives, one configuration value, and one
 * log record for the remote logger.
 */
using System.Runtime.Serialization;
using Microsoft.Extensions.Logging;

namespace DALRIVIK.Lead.HHLPSS.Service.Contract.Models;

public class ConfigApi
{
    public bool IsWCF { get; set; }
    public string Url { get; set; } = "";
}

[DataContract]
public class AppConfiguration
{
    [DataMember(Order = 1)]
    public string? AppValue { get; set; }
}

[DataContract]
public class LogEntry
{
    [DataMember(Order = 1)]
    public string Category { get; set; } = "";

    [DataMember(Order = 2)]
    public LogLevel Level { get; set; }

    [DataMember(Order = 3)]
    public string Message { get; set; } = "";
}
