/*
 * Runs the upload-progress repository against a real SQLite file built by the EF Core migrations.
 * A first context adds a progress row and then updates it a minute later. A second context on the
 * same file then reads what was stored, so the checks see the database rather than objects tracked
 * in memory. The test then requests an abort, deletes the row and removes its temporary folder.
 */
using System;
using System.IO;
using Evvovik.LoggingForwarderService.Sql;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Evvovik.LoggingForwarderService.Tests
{
    public class RepositoryTests
    {
        /// <summary>A clock of the test's own, so that each call's time is known.</summary>
        private class SetClock : IDateTimeProvider
        {
            /// <summary>
            /// A settable time returned for both UTC and local calls, so the stamps the repository
            /// writes are known exactly.
            /// </summary>
            public DateTime Now;

            public DateTime GetCurrentUtc() => Now;

            public DateTime GetLocalTime() => Now;
        }

        [Fact]
        public void Repository_AddsUpdatesAbortsAndDeletesUploadProgress_OnAMigratedSqliteFile()
        {
            // A fresh folder per run, so the database starts empty and each run's file is
            // separate.
            var dir = Path.Combine(Path.GetTempPath(), "lfs-db-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var options = new DbContextOptionsBuilder<LoggingForwarderServiceDatabaseContext>()
                .UseSqlite("Data Source=" + Path.Combine(dir, "lfs.db"))
                .Options;
            var clock = new SetClock { Now = new DateTime(2026, 1, 1, 10, 0, 0) };
            var id = Guid.NewGuid();
            var started = new DateTime(2026, 1, 1, 9, 0, 0);

            using (var context = new LoggingForwarderServiceDatabaseContext(options))
            {
                // Migrate builds the schema from the migrations, so the test also checks that they
                // apply to an empty file.
                context.Database.Migrate();
                var repository = new LoggingForwarderServiceRepository(clock, context);

                // A progress without an id is rejected, and an unknown id gives null from both the
                // lookup and the abort.
                Assert.Throws<ArgumentException>(() => repository.AddOrUpdate(new UploadProgress()));
                Assert.Null(repository.TryGetUploadProgress(id));
                Assert.Null(repository.AbortUpload(id));

                repository.AddOrUpdate(new UploadProgress { UniqueId = id, UploadStarted = started, TotalBytesToTransfer = 100, TotalBytesTransferred = 10, PercentTransferred = 10 });
                clock.Now = clock.Now.AddMinutes(1);
                // This update passes a different start and total; the reads below show that both
                // keep the values from the first add.
                repository.AddOrUpdate(new UploadProgress
                {
                    UniqueId = id, UploadStarted = started.AddHours(1), TotalBytesToTransfer = 999,
                    TotalBytesTransferred = 50, PercentTransferred = 50, EstimatedUploadEnd = clock.Now.AddMinutes(1)
                });
            }

            using (var context = new LoggingForwarderServiceDatabaseContext(options))
            {
                var repository = new LoggingForwarderServiceRepository(clock, context);
                var progress = repository.TryGetUploadProgress(id);

                // Start and total come from the first add; transferred, percent and estimated end
                // come from the update. LastUpdated is the clock's time of the update, and Created
                // its time of the add, a minute earlier.
                Assert.Equal(started, progress.UploadStarted);
                Assert.Equal(100, progress.TotalBytesToTransfer);
                Assert.Equal(50, progress.TotalBytesTransferred);
                Assert.Equal(50, progress.PercentTransferred);
                Assert.Equal(clock.Now.AddMinutes(1), progress.EstimatedUploadEnd);
                Assert.Equal(clock.Now, progress.LastUpdated);
                Assert.Equal(new DateTime(2026, 1, 1, 10, 0, 0), context.UploadProgress.Find(id).Created);
                Assert.False(progress.AbortRequested);

                // The abort flag is persisted, not only set on the returned object.
                Assert.True(repository.AbortUpload(id).AbortRequested);
                Assert.True(repository.TryGetUploadProgress(id).AbortRequested);

                repository.DeleteProgress(id);
                Assert.Null(repository.TryGetUploadProgress(id));
            }

            // Microsoft.Data.Sqlite pools connections, which keep the file open; clearing the
            // pools lets the folder be deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }
}
