/*
 * Contract for queuing log entries per API key, with events for a newly seen key and for a reached
 * batch size.
 */
using System;
using System.Collections.Generic;

namespace Evvovik.LoggingForwarderService.Collections
{
    public interface ILogQueue
    {
        event EventHandler<LogQueueEventArgs> BatchSizeReached;
        event EventHandler<LogQueueEventArgs> NewApiKey;

        void Enqueue(string apiKey, ILogEntry log);
        List<ILogEntry> Dequeue(string apiKey);
    }
}
