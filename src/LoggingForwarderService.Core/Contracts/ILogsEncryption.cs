/*
 * Contract that packages log entries encrypted with an RSA public key, reads them back with the
 * private key, key and IV, and has a startup hook.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Evvovik.LoggingForwarderService
{
    public interface ILogsEncryption
    {
        IEncryptedLogPackage CreatePackage(RSA publicKey, string apiKey, List<ILogEntry> logs);
        LogsCollection DeserializeLogs(RSA privateKey, byte[] encryptionKey, byte[] encryptionIV, IPayload logs);
        void OnAppStart();
    }
}
