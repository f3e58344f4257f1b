/*
 * Stores each log package as a JSON file on disk and reports HTTP 200 once the file is written.
 * The constructor fixes a base folder under the configured storage path and creates it if it is
 * missing. Each SendAsync call then makes its own timestamped subfolder, writes package.json into
 * it, and serializes with a payload converter bound to that subfolder.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Evvovik.IO;
using Evvovik.Json;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Evvovik.LoggingForwarderService
{
  /// <summary>
  /// Implementation of <see cref="ILogPackageSender"/> which saves the logs to a directory in file system.
  /// </summary>
  public class FileSystemLogPackageSender : ILogPackageSender
  {
    private readonly ILogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IJsonUtility _jsonSerializer;
    private readonly IDateTimeProvider _dateTimeProvider;
    /// <summary>
    /// Base folder shared by every package; set once as the configured DirPath joined with
    /// filesystem_package_sender.
    /// </summary>
    private readonly string _dir;

    /// <summary>
    /// Initializes a new instance of the <see cref="FileSystemLogPackageSender"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="fileSystem">The file system.</param>
    /// <param name="jsonSerializer">The JSON serializer.</param>
    /// <param name="dateTimeProvider">The date time provider.</param>
    /// <param name="config">The packages storage configuration.</param>
    public FileSystemLogPackageSender(ILogger logger, IFileSystem fileSystem, IJsonUtility jsonSerializer, IDateTimeProvider dateTimeProvider, PackageStorageConfiguration config)
    {
      if (logger == null)
      {
        throw new ArgumentNullException(nameof(logger));
      }

      if (fileSystem == null)
      {
        throw new ArgumentNullException(nameof(fileSystem));
      }

      if (jsonSerializer == null)
      {
        throw new ArgumentNullException(nameof(jsonSerializer));
      }

      if (dateTimeProvider == null)
      {
        throw new ArgumentNullException(nameof(dateTimeProvider));
      }

      if (config == null)
      {
        throw new ArgumentNullException(nameof(config));
      }

      _logger = logger;
      _fileSystem = fileSystem;
      _jsonSerializer = jsonSerializer;
      _dateTimeProvider = dateTimeProvider;
      _dir = System.IO.Path.Combine(config.DirPath, "filesystem_package_sender");

      // Created once here if missing, so each per-package folder made in SendAsync sits under an
      // existing directory.
      if (!fileSystem.DirectoryExists(_dir))
      {
        fileSystem.CreateDirectory(_dir);
      }
    }

    /// <inheritdoc />
    public Task<LogPackageSenderResult> SendAsync(IEncryptedLogPackage package, bool omitProgressTracking, CancellationToken cancellationToken)
    {
      if (package == null)
      {
        throw new ArgumentNullException(nameof(package));
      }

      // The folder name is the local time down to five fractional-second digits plus a GUID in
      // format N (32 hex digits, no hyphens), so two packages written within the same tick still
      // get distinct folders.
      var dir = System.IO.Path.Combine(_dir, $"{_dateTimeProvider.GetLocalTime():yyyy-MM-dd_HH-mm-ss-fffff}-{Guid.NewGuid():N}");
      var filePath = System.IO.Path.Combine(dir, "package.json");

      _fileSystem.CreateDirectory(dir);

      // FileMode.Create overwrites any existing file, and FileShare.None keeps other openers out
      // until serialization ends; the stream is disposed before the completed task is returned.
      using (var file = _fileSystem.Open(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
      {
        // New settings on every call, because each converter must be bound to this package's own
        // folder.
        var settings = new JsonSerializerSettings();
        settings.Converters.Add(new PayloadConverter(_fileSystem, _dateTimeProvider, dir, 1024));
        _jsonSerializer.Serialize(file, package, settings, false);

        _logger.LogInformation("FileSystemLogPackageSender saved a package to {Path}", filePath);

        // All work is synchronous, so an already completed task is returned; omitProgressTracking
        // and the cancellation token are not used.
        return Task.FromResult(new LogPackageSenderResult(HttpStatusCode.OK));
      }
    }
  }
}
