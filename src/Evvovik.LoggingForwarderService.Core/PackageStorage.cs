using Evvovik.IO;
using Evvovik.Json;
using Evvovik.LoggingForwarderService.IO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Evvovik.LoggingForwarderService
{
  /// <summary>
  /// Implementation of <see cref="IPackageStorage"/> which keeps each package as a JSON file in a watched
  /// directory of its API key.
  /// </summary>
  public class PackageStorage : IPackageStorage
  {
    private readonly IFileSystem _fileSystem;
    private readonly IJsonUtility _jsonUtility;
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly IWatchingRootLogDirectory _rootDirectory;

    /// <summary>
    /// Initializes a new instance of the <see cref="PackageStorage"/> class.
    /// </summary>
    /// <param name="directoryFactory">The factory of the watched directories.</param>
    /// <param name="fileSystem">The file system.</param>
    /// <param name="jsonUtility">The JSON serializer.</param>
    /// <param name="dateTimeProvider">The date time provider.</param>
    /// <param name="config">The packages storage configuration.</param>
    public PackageStorage(IWatchingLogDirectoryFactory directoryFactory, IFileSystem fileSystem, IJsonUtility jsonUtility, IDateTimeProvider dateTimeProvider, PackageStorageConfiguration config)
    {
      if (directoryFactory == null)
      {
        throw new ArgumentNullException(nameof(directoryFactory));
      }

      if (fileSystem == null)
      {
        throw new ArgumentNullException(nameof(fileSystem));
      }

      if (jsonUtility == null)
      {
        throw new ArgumentNullException(nameof(jsonUtility));
      }

      if (dateTimeProvider == null)
      {
        throw new ArgumentNullException(nameof(dateTimeProvider));
      }

      if (config == null)
      {
        throw new ArgumentNullException(nameof(config));
      }

      _fileSystem = fileSystem;
      _jsonUtility = jsonUtility;
      _dateTimeProvider = dateTimeProvider;
      _rootDirectory = directoryFactory.CreateRoot(Path.Combine(config.DirPath, "package_storage"));
    }

    /// <inheritdoc />
    public IEnumerable<LoadedPackage> GetPackages()
    {
      foreach (var directory in _rootDirectory.GetDirectories())
      {
        foreach (var file in directory.GetFiles())
        {
          var package = ReadPackage(directory, file.Name);

          // The sender disposes a package after each try: the stored payload file stays until DeleteFile.
          package.Logs = new StoredPayload(package.Logs);
          yield return new LoadedPackage(Path.Combine(directory.DirectoryName, file.Name), package);
        }
      }
    }

    /// <inheritdoc />
    public string Persist(string apiKey, IEncryptedLogPackage package)
    {
      if (package == null)
      {
        throw new ArgumentNullException(nameof(package));
      }

      var directory = _rootDirectory.GetOrCreateDirectory(apiKey);
      var fileName = $"{_dateTimeProvider.GetLocalTime():yyyyMMdd_hhmmss}_{Guid.NewGuid():N}.json";

      using (var stream = _fileSystem.Open(Path.Combine(directory.DirectoryPath, fileName), FileMode.CreateNew, FileAccess.Write, FileShare.None))
      {
        _jsonUtility.Serialize(stream, package, CreateSettings(directory.DirectoryPath), false);
      }

      return Path.Combine(apiKey, fileName);
    }

    /// <inheritdoc />
    public void DeleteFile(string relativeFilePath)
    {
      if (relativeFilePath == null)
      {
        throw new ArgumentNullException(nameof(relativeFilePath));
      }

      var directory = _rootDirectory.GetOrCreateDirectory(Path.GetDirectoryName(relativeFilePath));
      var fileName = Path.GetFileName(relativeFilePath);
      ReadPackage(directory, fileName).Dispose(); // deletes its payload file
      directory.DeleteFile(fileName);
    }

    private EncryptedLogPackage ReadPackage(IWatchingLogDirectory directory, string fileName)
    {
      using (var stream = _fileSystem.Open(Path.Combine(directory.DirectoryPath, fileName), FileMode.Open, FileAccess.Read, FileShare.Read))
      {
        return _jsonUtility.Deserialize<EncryptedLogPackage>(stream, CreateSettings(directory.DirectoryPath));
      }
    }

    private JsonSerializerSettings CreateSettings(string dirPath)
    {
      var settings = new JsonSerializerSettings();
      settings.Converters.Add(new PayloadConverter(_fileSystem, _dateTimeProvider, dirPath, 1024));
      return settings;
    }

    /// <summary>
    /// A stored payload: read from its file, which disposing leaves in place.
    /// </summary>
    private class StoredPayload : IPayload
    {
      private readonly IPayload _payload;

      public StoredPayload(IPayload payload)
      {
        _payload = payload;
      }

      public long Size => _payload.Size;

      public string MimeType => _payload.MimeType;

      public Stream GetContent()
      {
        return _payload.GetContent();
      }

      public void Dispose()
      {
      }
    }
  }
}
