/*
 * Entity Framework Core migration that creates the service's first schema: a Settings table of
 * name/value string pairs and an UploadProgress table that tracks byte counts, percentage, timing
 * and an abort flag for an upload. Up creates both tables keyed by a GUID, Down drops them, and
 * BuildTargetModel records the model as it stands after this migration so EF can compare it with
 * later changes. The attributes tie the class to the database context and give the migration ID
 * that EF stores in its history table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

using Evvovik.LoggingForwarderService.Sql;

namespace Evvovik.LoggingForwarderService.Core.Migrations
{
    [DbContext(typeof(LoggingForwarderServiceDatabaseContext))]
    [Migration("20160630095708_Initial_Migration")]
    public class Initial_Migration : Migration
    {
        /// <summary>
        /// Only UniqueId and the non-nullable value types are NOT NULL; Name, Value and
        /// EstimatedUploadEnd accept NULL, matching the nullable CLR types in the target model.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    UniqueId = table.Column<System.Guid>(nullable: false),
                    Name = table.Column<string>(nullable: true),
                    Value = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.UniqueId);
                });

            migrationBuilder.CreateTable(
                name: "UploadProgress",
                columns: table => new
                {
                    UniqueId = table.Column<System.Guid>(nullable: false),
                    AbortRequested = table.Column<bool>(nullable: false),
                    Created = table.Column<System.DateTime>(nullable: false),
                    EstimatedUploadEnd = table.Column<System.DateTime>(nullable: true),
                    LastUpdated = table.Column<System.DateTime>(nullable: false),
                    PercentTransferred = table.Column<double>(nullable: false),
                    TotalBytesToTransfer = table.Column<long>(nullable: false),
                    TotalBytesTransferred = table.Column<long>(nullable: false),
                    UploadStarted = table.Column<System.DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UploadProgress", x => x.UniqueId);
                });
        }

        /// <summary>
        /// Drops the tables in the order Up created them; with no foreign keys between them the
        /// order does not matter.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "UploadProgress");
        }

        /// <summary>
        /// Metadata only, changing no database; it must stay equal to the snapshot's model as of
        /// this migration.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "1.0.0-rtm-21431");

            modelBuilder.Entity("Evvovik.LoggingForwarderService.Sql.Setting", b =>
                {
                    // Marked as generated on add, so EF supplies the GUID when an entity is
                    // inserted without one.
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

                    // The only nullable date, matching the nullable EstimatedUploadEnd column in
                    // Up.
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
