/*
 * Holds one encrypted log package: a new identifier is assigned at construction, alongside a
 * client id, key, IV and payload, and disposing the package also disposes that payload.
 */
using System;

namespace Evvovik.LoggingForwarderService
{
  /// <inheritdoc />
  public class EncryptedLogPackage : IEncryptedLogPackage
  {
    /// <inheritdoc />
    public Guid PackageId { get; set; }

    /// <inheritdoc />
    public string ClientId { get; set; }

    /// <inheritdoc />
    public byte[] EncryptionKey { get; set; }

    /// <inheritdoc />
    public byte[] EncryptionIV { get; set; }

    /// <inheritdoc />
    public IPayload Logs { get; set; }

    public EncryptedLogPackage()
    {
      PackageId = Guid.NewGuid();
    }

    /// <inheritdoc />
    public void Dispose()
    {
      Logs?.Dispose();
    }
  }
}
