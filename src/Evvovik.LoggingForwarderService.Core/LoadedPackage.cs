/*
 * Pairs a log package with a relative file path; both are required, cannot change after
 * construction, and a null for either throws ArgumentNullException.
 */
using System;

namespace Evvovik.LoggingForwarderService
{
  public class LoadedPackage
  {
    public string RelativeFilePath { get; }

    public IEncryptedLogPackage LogPackage { get; }

    public LoadedPackage(string relativeFilePath, IEncryptedLogPackage logPackage)
    {
      if (relativeFilePath == null)
      {
        throw new ArgumentNullException(nameof(relativeFilePath));
      }

      if (logPackage == null)
      {
        throw new ArgumentNullException(nameof(logPackage));
      }

      RelativeFilePath = relativeFilePath;
      LogPackage = logPackage;
    }
  }
}
