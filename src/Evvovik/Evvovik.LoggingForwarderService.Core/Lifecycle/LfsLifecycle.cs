/*
 * Owns one cancellation source for the service's lifetime; stopping cancels it, raises Stopping so
 * handlers can add shutdown tasks, and returns those tasks for the caller to await.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evvovik.LoggingForwarderService.Lifecycle
{
    public class LfsLifecycle : ILfsLifecycle
    {
        private readonly CancellationTokenSource _cts;

        public event EventHandler<LfsLifecycleEventArgs> Stopping;

        public CancellationToken CancellationToken => _cts.Token;

        public LfsLifecycle()
        {
            _cts = new CancellationTokenSource();
        }

        public Task[] StopLifecycle()
        {
            if (_cts.IsCancellationRequested)
            {
                throw new InvalidOperationException("Life cycle is stopped already.");
            }

            // Cancelled before Stopping fires, so handlers already see the token as cancelled.
            _cts.Cancel();

            var arguments = new LfsLifecycleEventArgs();

            Stopping?.Invoke(this, arguments);
            return arguments.Tasks.ToArray();
        }
    }
}
