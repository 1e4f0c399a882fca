/*
 * Creates the controller's telemetry schema in SQLite. It has three tables: a per-request access
 * log, hourly per-site request counts split by status class, and per-minute worker health
 * snapshots. Up creates the three tables first and then the indexes that serve time-range queries
 * on them. Down drops the same three tables, which removes their indexes with them. Program
 * applies it at startup through the telemetry context's Database.Migrate.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RevProxy.Controller.Data.Telemetry.Migrations
{
    /// <summary>
    /// The telemetry tables as they stood before AddRollupBandwidthBytes and AddAccessLogReferer.
    /// </summary>
    [DbContext(typeof(TelemetryDbContext))]
    [Migration("20260601000000_InitialTelemetry")]
    public partial class InitialTelemetry : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // AccessLog holds one row per proxied request. OrganizationId is the only required id,
            // so a request that matched no worker, site, route, cluster or destination is still
            // logged, with nulls in those columns. Guids and DateTimes are stored as TEXT and
            // DurationMs as REAL. SQLite does not enforce the maxLength values; they only record
            // the model's limits.
            migrationBuilder.CreateTable(
                name: "AccessLog",
                columns: table => new
                {
                    AccessLogId = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OccurredAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkerId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SiteId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RouteId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ClusterId = table.Column<Guid>(type: "TEXT", nullable: true),
                    DestinationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Host = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    Method = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    Path = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: false),
                    Query = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    ClientIp = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    UserAgent = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    DurationMs = table.Column<double>(type: "REAL", nullable: false),
                    RequestBytes = table.Column<long>(type: "INTEGER", nullable: true),
                    ResponseBytes = table.Column<long>(type: "INTEGER", nullable: true),
                    Protocol = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    Sni = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                    TlsProtocol = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    WafDecision = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    WafRuleId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    CorrelationId = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Region = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Pool = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true)
                },
                constraints: table =>
                {
                    // AccessLogId is an autoincrementing INTEGER key, so ids keep rising and an id
                    // freed by a delete is not handed out again.
                    table.PrimaryKey("PK_AccessLog", x => x.AccessLogId);
                });

            // Total sits beside the five status buckets rather than being summed at read time.
            // RequestBytes and ResponseBytes of RequestCountHourlyEntity are not created in this
            // table.
            migrationBuilder.CreateTable(
                name: "RequestCountHourly",
                columns: table => new
                {
                    SiteId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BucketHour = table.Column<DateTime>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Total = table.Column<long>(type: "INTEGER", nullable: false),
                    Status2xx = table.Column<long>(type: "INTEGER", nullable: false),
                    Status3xx = table.Column<long>(type: "INTEGER", nullable: false),
                    Status4xx = table.Column<long>(type: "INTEGER", nullable: false),
                    Status5xx = table.Column<long>(type: "INTEGER", nullable: false),
                    StatusOther = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows one row per site and hour. A second insert with the
                    // same SiteId and BucketHour fails, so a writer must update the existing row.
                    // Unlike in AccessLog, SiteId may not be null here.
                    table.PrimaryKey("PK_RequestCountHourly", x => new { x.SiteId, x.BucketHour });
                });

            // Holds one health snapshot per worker and minute, with the config and certificate
            // generations the worker had applied. IsHealthy is stored as INTEGER 0 or 1, and
            // LastError holds up to 1024 characters.
            migrationBuilder.CreateTable(
                name: "WorkerHealthMinutely",
                columns: table => new
                {
                    WorkerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BucketMinute = table.Column<DateTime>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AppliedConfigGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                    AppliedCertificateGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                    IsHealthy = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastError = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true)
                },
                constraints: table =>
                {
                    // The key allows one row per worker per minute, so a second snapshot for the
                    // same minute must update the first.
                    table.PrimaryKey("PK_WorkerHealthMinutely", x => new { x.WorkerId, x.BucketMinute });
                });

            // The time-only index serves range scans that are not limited to one organization.
            migrationBuilder.CreateIndex(
                name: "IX_AccessLog_OccurredAt",
                table: "AccessLog",
                column: "OccurredAt");

            // Equality on OrganizationId followed by a range on OccurredAt, such as one
            // organization's last hour, is read from this index in order.
            migrationBuilder.CreateIndex(
                name: "IX_AccessLog_OrganizationId_OccurredAt",
                table: "AccessLog",
                columns: new[] { "OrganizationId", "OccurredAt" });

            // SiteId is nullable here, so requests without a site sit together under null in this
            // index.
            migrationBuilder.CreateIndex(
                name: "IX_AccessLog_SiteId_OccurredAt",
                table: "AccessLog",
                columns: new[] { "SiteId", "OccurredAt" });

            // As on AccessLog, there is one index for scans by time across organizations and one
            // for scans by time within an organization.
            migrationBuilder.CreateIndex(
                name: "IX_RequestCountHourly_BucketHour",
                table: "RequestCountHourly",
                column: "BucketHour");

            migrationBuilder.CreateIndex(
                name: "IX_RequestCountHourly_OrganizationId_BucketHour",
                table: "RequestCountHourly",
                columns: new[] { "OrganizationId", "BucketHour" });

            // Same pair of indexes as for the hourly counts, keyed on BucketMinute.
            migrationBuilder.CreateIndex(
                name: "IX_WorkerHealthMinutely_BucketMinute",
                table: "WorkerHealthMinutely",
                column: "BucketMinute");

            migrationBuilder.CreateIndex(
                name: "IX_WorkerHealthMinutely_OrganizationId_BucketMinute",
                table: "WorkerHealthMinutely",
                columns: new[] { "OrganizationId", "BucketMinute" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table in SQLite also drops its indexes, so Down needs no DropIndex calls.
            // All telemetry rows are lost.
            migrationBuilder.DropTable(
                name: "AccessLog");

            migrationBuilder.DropTable(
                name: "RequestCountHourly");

            migrationBuilder.DropTable(
                name: "WorkerHealthMinutely");
        }
    }
}
