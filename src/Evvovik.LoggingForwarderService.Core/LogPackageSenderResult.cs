using System;
using System.Net;

namespace Evvovik.LoggingForwarderService
{
  /// <summary>
  /// The response result of the log sending operation.
  /// </summary>
  public class LogPackageSenderResult
  {
    /// <summary>
    /// Gets if the sending operation has been successful. This is determined based on <see cref="StatusCode"/>.
    /// </summary>
    public bool IsSuccessful => StatusCode == HttpStatusCode.OK;

    /// <summary>
    /// Gets a value indicating the remote HTTP response.
    /// </summary>
    public HttpStatusCode StatusCode { get; }

    /// <summary>
    /// Gets an optional exception for the upload operation.
    /// </summary>
    public Exception Exception { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="LogPackageSenderResult"/> class.
    /// </summary>
    /// <param name="statusCode">The status code of the remote HTTP response.</param>
    /// <param name="exception">The exception that occurred during the upload.</param>
    public LogPackageSenderResult(HttpStatusCode statusCode, Exception exception = null)
    {
      StatusCode = statusCode;
      Exception = exception;
    }
  }
}
