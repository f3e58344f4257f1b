using System;
using System.Collections.Generic;

namespace Evvovik.LoggingForwarderService
{
  /// <inheritdoc />
  public class LogEntry : ILogEntry
  {
    /// <inheritdoc />
    public IPayload Payload { get; }

    /// <inheritdoc />
    public Dictionary<string, List<string>> Headers { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="LogEntry"/> class.
    /// </summary>
    /// <param name="payload">The log message payload.</param>
    /// <param name="headers">The log message headers (required for SIEM mode).</param>
    public LogEntry(IPayload payload, Dictionary<string, List<string>> headers = null)
    {
      if (payload == null)
      {
        throw new ArgumentNullException(nameof(payload));
      }

      Payload = payload;
      Headers = headers ?? new Dictionary<string, List<string>>();
    }

    /// <inheritdoc />
    public void Dispose()
    {
      Payload.Dispose();
    }
  }
}
