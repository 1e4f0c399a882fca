using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RevProxy.Controller.Data.Telemetry;

#nullable disable

namespace RevProxy.Controller.Data.Telemetry.Migrations
{
    [DbContext(typeof(TelemetryDbContext))]
    [Migration("20260603002457_AddRollupBandwidthBytes")]
    partial class AddRollupBandwidthBytes
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.8");

            modelBuilder.Entity("RevProxy.Controller.Data.Telemetry.AccessLogEntity", b =>
                {
                    b.Property<long>("AccessLogId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("ClientIp")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ClusterId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("DestinationId")
                        .HasColumnType("TEXT");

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

                    b.HasKey("AccessLogId");

                    b.HasIndex("OccurredAt");

                    b.HasIndex("OrganizationId", "OccurredAt");

                    b.HasIndex("SiteId", "OccurredAt");

                    b.ToTable("AccessLog");
                });

            modelBuilder.Entity("RevProxy.Controller.Data.Telemetry.RequestCountHourlyEntity", b =>
                {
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

                    b.HasKey("SiteId", "BucketHour");

                    b.HasIndex("BucketHour");

                    b.HasIndex("OrganizationId", "BucketHour");

                    b.ToTable("RequestCountHourly");
                });

            modelBuilder.Entity("RevProxy.Controller.Data.Telemetry.WorkerHealthMinutelyEntity", b =>
                {
                    b.Property<Guid>("WorkerId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("BucketMinute")
                        .HasColumnType("TEXT");

                    b.Property<long>("AppliedCertificateGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<long>("AppliedConfigGeneration")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsHealthy")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastError")
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("TEXT");

                    b.HasKey("WorkerId", "BucketMinute");

                    b.HasIndex("BucketMinute");

                    b.HasIndex("OrganizationId", "BucketMinute");

                    b.ToTable("WorkerHealthMinutely");
                });
#pragma warning restore 612, 618
        }
    }
}
