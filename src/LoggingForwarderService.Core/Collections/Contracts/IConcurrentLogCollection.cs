/*
 * Contract for a shared buffer of log entries that reports its entry count and total payload size.
 */
using System.Collections.Generic;

namespace Evvovik.LoggingForwarderService.Collections
{
    public interface IConcurrentLogCollection
    {
        int Count { get; }
        long PayloadSize { get; }

        void Enqueue(ILogEntry log);
        List<ILogEntry> Dequeue();
    }
}
