/*
 * Disposable contract for content with a size, a MIME type and a readable stream.
 */
using System;
using System.IO;

namespace Evvovik.LoggingForwarderService
{
    public interface IPayload : IDisposable
    {
        long Size { get; }
        string MimeType { get; }

        Stream GetContent();
    }
}
