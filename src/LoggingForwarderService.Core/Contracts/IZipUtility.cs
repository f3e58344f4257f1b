/*
 * Contract for zip operations: archive a directory into a file, by default with optimal
 * compression and no base folder, or extract a stream into a directory.
 */
using System.IO;
using System.IO.Compression;

namespace Evvovik.LoggingForwarderService
{
    public interface IZipUtility
    {
        void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName, CompressionLevel compressionLevel = CompressionLevel.Optimal, bool includeBaseDirectory = false);
        void ExtractToDirectory(Stream stream, string targetDirectoryPath);
    }
}
