using Evvovik.IO;
using System;
using System.Collections.Generic;

namespace Evvovik.LoggingForwarderService
{
  /// <summary>
  /// Represents a collection of logs that should be disposed after usage.
  /// </summary>
  public class LogsCollection : List<ILogEntry>, IDisposable
  {
    private readonly IFileSystem _fileSystem;
    private readonly string _directoryFolder;

    /// <summary>
    /// Initializes a new instance of the <see cref="LogsCollection"/> class.
    /// </summary>
    /// <param name="logs">The collection of logs.</param>
    /// <param name="fileSystem">The file system.</param>
    /// <param name="directoryFolder">The directory for that the logs are stored.</param>
    public LogsCollection(List<ILogEntry> logs, IFileSystem fileSystem, string directoryFolder)
    {
      if (logs == null)
      {
        throw new ArgumentNullException(nameof(logs));
      }

      if (fileSystem == null)
      {
        throw new ArgumentNullException(nameof(fileSystem));
      }

      if (directoryFolder == null)
      {
        throw new ArgumentNullException(nameof(directoryFolder));
      }

      AddRange(logs);
      _fileSystem = fileSystem;
      _directoryFolder = directoryFolder;
    }

    public void Dispose()
    {
      ForEach(l => l.Dispose());

      if (_fileSystem.DirectoryExists(_directoryFolder))
      {
        _fileSystem.DeleteDirectory(_directoryFolder);
      }
    }
  }
}
