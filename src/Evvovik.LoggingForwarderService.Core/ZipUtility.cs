/*
 * Passes both calls straight to System.IO.Compression.ZipFile. LogsEncryption zips a package
 * folder with it before encrypting, and extracts the decrypted stream into a fresh folder.
 */
using System.IO;
using System.IO.Compression;

namespace Evvovik.LoggingForwarderService
{
  /// <summary>
  /// Implementation of <see cref="IZipUtility"/> over <see cref="ZipFile"/>.
  /// </summary>
  public class ZipUtility : IZipUtility
  {
    /// <inheritdoc/>
    public void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName, CompressionLevel compressionLevel = CompressionLevel.Optimal, bool includeBaseDirectory = false)
    {
      // With includeBaseDirectory false, the files sit at the archive root, so an extracted
      // logs.json lands directly in the target folder.
      ZipFile.CreateFromDirectory(sourceDirectoryName, destinationArchiveFileName, compressionLevel, includeBaseDirectory);
    }

    /// <inheritdoc/>
    public void ExtractToDirectory(Stream stream, string targetDirectoryPath)
    {
      ZipFile.ExtractToDirectory(stream, targetDirectoryPath);
    }
  }
}
