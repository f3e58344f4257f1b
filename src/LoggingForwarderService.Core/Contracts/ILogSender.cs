/*
 * Disposable contract for a sender that can be started and stopped, queues encrypted packages, or
 * tries an immediate send.
 */
using System;
using System.Threading;

namespace Evvovik.LoggingForwarderService
{
    public interface ILogSender : IDisposable
    {
        bool IsEnabled { get; }
        void Start();
        void Stop();
        void Enqueue(IEncryptedLogPackage package);
        bool TrySendImmediatelly(IEncryptedLogPackage package, CancellationToken token);
    }
}
