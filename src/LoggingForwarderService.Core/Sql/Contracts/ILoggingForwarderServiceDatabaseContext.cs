/*
 * Entity Framework Core context contract exposing the upload progress set, starting a transaction
 * and saving changes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Evvovik.LoggingForwarderService.Sql
{
    public interface ILoggingForwarderServiceDatabaseContext
    {
        DbSet<UploadProgress> UploadProgress { get; set; }
        IDbContextTransaction BeginTransaction();
        int SaveChanges();
    }
}
