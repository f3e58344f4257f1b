using System;
using System.IO;

namespace Evvovik.LoggingForwarderService
{
  public class BytesPayload : IPayload
  {
    private byte[] _content;
    private bool _isDisposed;

    /// <inheritdoc />
    public long Size => _content.Length;

    /// <inheritdoc />
    public string MimeType { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="BytesPayload"/> class.
    /// </summary>
    /// <param name="mimeType">Mime-Type of the content.</param>
    /// <param name="content">The payload content.</param>
    public BytesPayload(string mimeType, byte[] content)
    {
      if (mimeType == null)
      {
        throw new ArgumentNullException(nameof(mimeType));
      }

      if (content == null)
      {
        throw new ArgumentNullException(nameof(content));
      }

      _content = content;
      MimeType = mimeType;
    }

    /// <inheritdoc />
    public Stream GetContent()
    {
      if (_isDisposed)
      {
        throw new ObjectDisposedException(nameof(BytesPayload));
      }

      return new MemoryStream(_content);
    }

    /// <inheritdoc />
    public void Dispose()
    {
      if (!_isDisposed)
      {
        _content = null;
        _isDisposed = true;
      }
    }
  }
}
