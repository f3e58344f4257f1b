using System.Security.Cryptography;

namespace Evvovik.LoggingForwarderService
{
  /// <summary>
  /// Factory for <see cref="Aes"/> instances.
  /// </summary>
  public class AesFactory : IAesFactory
  {
    /// <inheritdoc/>
    public Aes Create()
    {
      return Aes.Create();
    }
  }
}
