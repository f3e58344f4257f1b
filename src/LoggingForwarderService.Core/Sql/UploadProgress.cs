/*
 * Database row of upload progress, keyed by UniqueId in the context. It has the fields of the Core
 * UploadProgress plus Created, which the Core class lacks.
 */
using System;

namespace Evvovik.LoggingForwarderService.Sql
{
    public class UploadProgress
    {
        public Guid UniqueId { get; set; }
        public bool AbortRequested { get; set; }
        public DateTime Created { get; set; }
        public DateTime? EstimatedUploadEnd { get; set; }
        public DateTime LastUpdated { get; set; }
        public double PercentTransferred { get; set; }
        public long TotalBytesToTransfer { get; set; }
        public long TotalBytesTransferred { get; set; }
        public DateTime UploadStarted { get; set; }
    }
}
