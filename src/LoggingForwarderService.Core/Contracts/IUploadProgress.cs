/*
 * Gives a read-only view of an upload's progress. The Core UploadProgress class implements all
 * eight properties with public setters.
 */
using System;

namespace Evvovik.LoggingForwarderService
{
    public interface IUploadProgress
    {
        Guid UniqueId { get; }
        DateTime UploadStarted { get; }
        DateTime LastUpdated { get; }
        DateTime? EstimatedUploadEnd { get; }
        long TotalBytesToTransfer { get; }
        long TotalBytesTransferred { get; }
        double PercentTransferred { get; }
        bool AbortRequested { get; }
    }
}
