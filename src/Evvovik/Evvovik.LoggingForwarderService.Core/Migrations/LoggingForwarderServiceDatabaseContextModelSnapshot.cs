/*
 * Holds EF Core's current model snapshot for the database context: the Settings and UploadProgress
 * entities with their properties, GUID keys and table names. EF compares this model with the
 * entity classes when a new migration is added, so it must match the target model of the latest
 * migration, here identical to Initial_Migration's.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

using Evvovik.LoggingForwarderService.Sql;

namespace Evvovik.LoggingForwarderService.Core.Migrations
{
    [DbContext(typeof(LoggingForwarderServiceDatabaseContext))]
    partial class LoggingForwarderServiceDatabaseContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Editing this without a matching migration would leave the next generated migration out
        /// of step with the database.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "1.0.0-rtm-21431");

            modelBuilder.Entity("Evvovik.LoggingForwarderService.Sql.Setting", b =>
                {
                    b.Property<System.Guid>("UniqueId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Name");

                    b.Property<string>("Value");

                    b.HasKey("UniqueId");

                    b.ToTable("Settings");
                });

            modelBuilder.Entity("Evvovik.LoggingForwarderService.Sql.UploadProgress", b =>
                {
                    b.Property<System.Guid>("UniqueId")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("AbortRequested");

                    b.Property<System.DateTime>("Created");

                    // EstimatedUploadEnd is the only nullable DateTime; the other dates and all
                    // numeric fields are required.
                    b.Property<System.DateTime?>("EstimatedUploadEnd");

                    b.Property<System.DateTime>("LastUpdated");

                    b.Property<double>("PercentTransferred");

                    b.Property<long>("TotalBytesToTransfer");

                    b.Property<long>("TotalBytesTransferred");

                    b.Property<System.DateTime>("UploadStarted");

                    b.HasKey("UniqueId");

                    b.ToTable("UploadProgress");
                });
        }
    }
}
