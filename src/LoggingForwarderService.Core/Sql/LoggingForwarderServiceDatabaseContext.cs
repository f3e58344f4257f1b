/*
 * Entity Framework Core context with two tables: the Sql UploadProgress rows and the Setting rows.
 * The caller supplies the options, and BeginTransaction exposes a database transaction through the
 * interface.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Evvovik.LoggingForwarderService.Sql
{
    /// <summary>
    /// The SQLite database of the service; its schema is built by <c>Database.Migrate()</c> from the migrations.
    /// </summary>
    public class LoggingForwarderServiceDatabaseContext : DbContext, ILoggingForwarderServiceDatabaseContext
    {
        public DbSet<UploadProgress> UploadProgress { get; set; }
        public DbSet<Setting> Settings { get; set; }

        public LoggingForwarderServiceDatabaseContext(DbContextOptions<LoggingForwarderServiceDatabaseContext> options)
            : base(options)
        {
        }

        public IDbContextTransaction BeginTransaction()
        {
            return Database.BeginTransaction();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // EF's key convention looks only for Id or the type name plus Id, so UniqueId would
            // not be found. Without these two calls, neither entity would have a key.
            modelBuilder.Entity<UploadProgress>().HasKey(p => p.UniqueId);
            modelBuilder.Entity<Setting>().HasKey(s => s.UniqueId);
        }
    }
}
