/*
 * Contract exposing a cancellation token and a Stopping event for shutting down.
 */
using System;
using System.Threading;

namespace Evvovik.LoggingForwarderService.Lifecycle
{
    public interface ILfsLifecycle
    {
        CancellationToken CancellationToken { get; }

        event EventHandler<LfsLifecycleEventArgs> Stopping;
    }
}
