/*
 * Contract that records a send error, returning a TimeSpan, and can be reset.
 */
using System;

namespace Evvovik.LoggingForwarderService.Policy
{
    public interface ILogSenderPolicy
    {
        TimeSpan RecordError();
        void Reset();
    }
}
