/*
 * Contract for storing, reading, deleting and aborting upload progress records identified by a
 * Guid.
 */
using System;

namespace Evvovik.LoggingForwarderService
{
    public interface ILoggingForwarderServiceRepository
    {
        IUploadProgress TryGetUploadProgress(Guid id);
        void AddOrUpdate(IUploadProgress progress);
        void DeleteProgress(Guid id);
        IUploadProgress AbortUpload(Guid id);
    }
}
