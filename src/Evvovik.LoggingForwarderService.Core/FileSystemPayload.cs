using Evvovik.IO;
using System;
using System.IO;
using Thinktecture;

namespace Evvovik.LoggingForwarderService
{
  /// <summary>
  /// Implementation of <see cref="IPayload"/> which reads the stream from a file.
  /// </summary>
  public class FileSystemPayload : IPayload
  {
    private readonly IFileSystem _fileSystem;
    private readonly string _filePath;
    private bool _isDisposed;

    /// <inheritdoc />
    public string MimeType { get; }

    /// <inheritdoc />
    public long Size { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileSystemPayload"/> class.
    /// </summary>
    /// <param name="fileSystem">The file system.</param>
    /// <param name="mimeType">The MIME type.</param>
    /// <param name="filePath">The file path.</param>
    /// <param name="size">The file size.</param>
    public FileSystemPayload(IFileSystem fileSystem, string mimeType, string filePath, long size)
    {
      if (fileSystem == null)
      {
        throw new ArgumentNullException(nameof(fileSystem));
      }

      if (mimeType == null)
      {
        throw new ArgumentNullException(nameof(mimeType));
      }

      if (filePath == null)
      {
        throw new ArgumentNullException(nameof(filePath));
      }

      if (size < 0)
      {
        throw new ArgumentOutOfRangeException(nameof(size), "File length cannot be negative.");
      }

      MimeType = mimeType;
      _fileSystem = fileSystem;
      _filePath = filePath;
      Size = size;
    }

    /// <inheritdoc />
    public Stream GetContent()
    {
      if (_isDisposed)
      {
        throw new ObjectDisposedException(nameof(FileSystemPayload));
      }


      return _fileSystem.Open(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read).ToImplementation();
    }

    /// <inheritdoc />
    public void Dispose()
    {
      if (!_isDisposed)
      {
        try
        {
          _fileSystem.DeleteFile(_filePath);
        }
        catch (Exception)
        {
          // Ignore
        }

        _isDisposed = true;
      }
    }
  }
}
