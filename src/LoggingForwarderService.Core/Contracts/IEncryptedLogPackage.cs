/*
 * Disposable contract for an encrypted batch of logs with its id, client id, key, IV and payload.
 */
using System;

namespace Evvovik.LoggingForwarderService
{
    public interface IEncryptedLogPackage : IDisposable
    {
        Guid PackageId { get; }
        string ClientId { get; }
        byte[] EncryptionKey { get; }
        byte[] EncryptionIV { get; }
        IPayload Logs { get; }
    }
}
