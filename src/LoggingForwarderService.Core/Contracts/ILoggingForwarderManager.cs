/*
 * Disposable contract for the top-level forwarder. It can be started and stopped, logs entries per
 * API key with a policy result, logs and sends, swaps the active policy, or tries an immediate
 * send.
 */
using System;
using System.Threading;
using Evvovik.LoggingForwarderService.Policy;

namespace Evvovik.LoggingForwarderService
{
    public interface ILoggingForwarderManager : IDisposable
    {
        string LogPolicy { get; }
        void Start();
        void Stop();
        ILogPolicyResult Log(string apiKey, ILogEntry log);
        LogAndSendResult LogAndSend(string apiKey, ILogEntry log);
        void ChangePolicy(ILogPolicy logPolicy);
        LogAndSendResult TrySendImmediatelly(string apiKey, ILogEntry log, CancellationToken cancellationToken);
    }
}
