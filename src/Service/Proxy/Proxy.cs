/*
 * Client-side plumbing. DefaultBindings gives a WCF proxy the shared BasicHttpBinding and derives
 * its endpoint from the contract name. HHLPSSRemoteLoggerProvider turns ILogger calls into
 * IRemoteLoggerService.Log calls. EventLogService records an exception locally without going
 * through the API.
 */
using System.Diagnostics;
using System.ServiceModel;
using DALRIVIK.Lead.HHLPSS.Service.Contract;
using DALRIVIK.Lead.HHLPSS.Service.Contract.Models;
using Microsoft.Extensions.Logging;

namespace DALRIVIK.Lead.HHLPSS.Service.Proxy;

public class DefaultBindings
{
    public BasicHttpBinding Binding { get; } = new();

    public EndpointAddress AddressOf<TContract>(ConfigApi config) =>
        new($"{config.Url.TrimEnd('/')}/{typeof(TContract).Name[1..]}.svc");
}

public class HHLPSSLoggerOptions;

public class HHLPSSRemoteLoggerProvider : ILoggerProvider
{
    private readonly IRemoteLoggerService remoteLogger;

    public HHLPSSRemoteLoggerProvider(IRemoteLoggerService remoteLogger)
    {
        this.remoteLogger = remoteLogger;
    }

    public ILogger CreateLogger(string categoryName) => new RemoteLogger(categoryName, remoteLogger);

    public void Dispose()
    {
    }

    private sealed class RemoteLogger : ILogger
    {
        private readonly string category;
        private readonly IRemoteLoggerService remoteLogger;

        public RemoteLogger(string category, IRemoteLoggerService remoteLogger)
        {
            this.category = category;
            this.remoteLogger = remoteLogger;
        }

        /// <summary>
        /// Scopes are not supported: state passed here is not attached to later entries.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Every level except None is sent; no minimum level is applied here.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            try
            {
                // The message is formatted here, and the log call returns only after
                // remoteLogger.Log does.
                remoteLogger.Log(new LogEntry { Category = category, Level = logLevel, Message = formatter(state, exception) });
            }
            catch (Exception)
            {
                // a failed send is dropped: logging never fails the caller
            }
        }
    }
}

public static class EventLogService
{
    public static void CriticalWriteUnhandled(Exception e)
    {
        // On Windows the entry goes to the event log under the HHLPSSWindowsService source;
        // elsewhere the exception text is written to standard error.
        if (OperatingSystem.IsWindows())
            EventLog.WriteEntry("HHLPSSWindowsService", e.ToString(), EventLogEntryType.Error);
        else
            Console.Error.WriteLine(e);
    }
}
