/*
 * Contract for sending one encrypted package asynchronously, with cancellation and an option to
 * skip progress tracking.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Evvovik.LoggingForwarderService
{
    public interface ILogPackageSender
    {
        Task<LogPackageSenderResult> SendAsync(IEncryptedLogPackage package, bool omitProgressTracking, CancellationToken cancellationToken);
    }
}
