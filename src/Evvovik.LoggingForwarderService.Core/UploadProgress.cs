using System;

namespace Evvovik.LoggingForwarderService
{
  /// <inheritdoc />
  public class UploadProgress : IUploadProgress
  {
    /// <inheritdoc />
    public Guid UniqueId { get; set; }

    /// <inheritdoc />
    public DateTime UploadStarted { get; set; }

    /// <inheritdoc />
    public DateTime LastUpdated { get; set; }

    /// <inheritdoc />
    public DateTime? EstimatedUploadEnd { get; set; }

    /// <inheritdoc />
    public long TotalBytesToTransfer { get; set; }

    /// <inheritdoc />
    public long TotalBytesTransferred { get; set; }

    /// <inheritdoc />
    public double PercentTransferred { get; set; }

    /// <inheritdoc />
    public bool AbortRequested { get; set; }
  }
}
