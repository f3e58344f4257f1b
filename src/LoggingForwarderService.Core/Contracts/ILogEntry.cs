/*
 * Disposable contract for one log entry: a payload plus multi-valued headers keyed by name.
 */
using System;
using System.Collections.Generic;

namespace Evvovik.LoggingForwarderService
{
    public interface ILogEntry : IDisposable
    {
        IPayload Payload { get; }
        Dictionary<string, List<string>> Headers { get; }
    }
}
