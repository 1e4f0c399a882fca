/*
 * Describes to Entity Framework Core the current shape of the telemetry database: one table of raw
 * access-log rows and two rollup tables, keyed per site per hour and per worker per minute. The
 * migrations tooling compares this model with the entity classes to work out what the next
 * migration must change, so it has to match the schema the existing migrations produce. Every
 * column uses a SQLite storage class: Guids, DateTimes and strings map to TEXT, integers and
 * booleans to INTEGER, and doubles to REAL. Entities are named by type-name strings rather than
 * CLR types.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using RevProxy.Controller.Data.Telemetry;

#nullable disable

namespace RevProxy.Controller.Data.Telemetry.Migrations
{
    /// <summary>
    /// The attribute binds this snapshot to TelemetryDbContext, so the tooling uses it only when
    /// that context is the one being migrated.
    /// </summary>
    [DbContext(typeof(TelemetryDbContext))]
    internal class TelemetryDbContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.8");

            modelBuilder.Entity("RevProxy.Controller.Data.Telemetry.AccessLogEntity", b =>
                {
                    // A single INTEGER primary key in SQLite aliases the rowid, so the database
                    // assigns this value when a row is inserted.
                    b.Property<long>("AccessLogId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // SQLite does not enforce declared lengths on TEXT columns, so these maximums
                    // are recorded in the model but are not checked by the database itself.
                    b.Property<string>("ClientIp")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // The nullable Guid columns let an access-log row be stored even when no
                    // cluster, destination, route, site or worker was resolved for the request.
                    b.Property<Guid?>("ClusterId")
                        .HasColumnType("TEXT");

                    // IsRequired produces a NOT NULL column; the other strings without it may be
                    // null.
                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("DestinationId")
                        .HasColumnType("TEXT");

                    // Stored as REAL, so fractional milliseconds are kept.
                    b.Property<double>("DurationMs")
                        .HasColumnType("REAL");

                    b.Property<string>("Host")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<string>("Method")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    // The timestamp is stored as TEXT, so comparisons and range scans on this
                    // column are string comparisons.
                    b.Property<DateTime>("OccurredAt")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<string>("Pool")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("Protocol")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("Query")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<string>("Referer")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<string>("Region")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<long?>("RequestBytes")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ResponseBytes")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("RouteId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("SiteId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Sni")
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TlsProtocol")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("UserAgent")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("WafDecision")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("WafRuleId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("WorkerId")
                        .HasColumnType("TEXT");

                    // AccessLogId is the key by itself; no natural combination of the other
                    // columns identifies a row.
                    b.HasKey("AccessLogId");

                    // This index serves queries bounded only by time; the two composite indexes
                    // below serve queries that filter first by organization or site and then by a
                    // time range.
                    b.HasIndex("OccurredAt");

                    b.HasIndex("OrganizationId", "OccurredAt");

                    b.HasIndex("SiteId", "OccurredAt");

                    // The null schema argument reflects that SQLite has no schemas.
                    b.ToTable("AccessLog", (string)null);
                });

            modelBuilder.Entity("RevProxy.Controller.Data.Telemetry.RequestCountHourlyEntity", b =>
                {
                    // SiteId and BucketHour together form the key, so there is at most one counter
                    // row per site per hour.
                    b.Property<Guid>("SiteId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("BucketHour")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("TEXT");

                    b.Property<long>("RequestBytes")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ResponseBytes")
                        .HasColumnType("INTEGER");

                    // The status counters are stored in separate columns by class of status code;
                    // codes outside 2xx–5xx go to StatusOther.
                    b.Property<long>("Status2xx")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Status3xx")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Status4xx")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Status5xx")
                        .HasColumnType("INTEGER");

                    b.Property<long>("StatusOther")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Total")
                        .HasColumnType("INTEGER");

                    // SiteId leads the key, so per-site lookups use the key directly, while the
                    // separate BucketHour index covers queries across all sites for a time range.
                    b.HasKey("SiteId", "BucketHour");

                    b.HasIndex("BucketHour");

                    b.HasIndex("OrganizationId", "BucketHour");

                    b.ToTable("RequestCountHourly", (string)null);
                });

            modelBuilder.Entity("RevProxy.Controller.Data.Telemetry.WorkerHealthMinutelyEntity", b =>
                {
                    // Health snapshots are keyed by worker and minute, allowing at most one row
                    // per worker per minute.
                    b.Property<Guid>("WorkerId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("BucketMinute")
                        .HasColumnType("TEXT");

                    // Both generation counters are 64-bit INTEGER columns and are required, unlike
                    // the nullable LastError.
                    b.Property<long>("AppliedCertificateGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<long>("AppliedConfigGeneration")
                        .HasColumnType("INTEGER");

                    // The boolean is stored as INTEGER, holding 0 or 1.
                    b.Property<bool>("IsHealthy")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastError")
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("TEXT");

                    // WorkerId leads the key, so a single worker's history is read in key order,
                    // and the BucketMinute and organization indexes below serve time-ranged
                    // queries across workers.
                    b.HasKey("WorkerId", "BucketMinute");

                    b.HasIndex("BucketMinute");

                    b.HasIndex("OrganizationId", "BucketMinute");

                    b.ToTable("WorkerHealthMinutely", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
