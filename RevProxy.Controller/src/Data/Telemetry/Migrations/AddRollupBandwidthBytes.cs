/*
 * Adds RequestBytes and ResponseBytes as non-null INTEGER counters to the RequestCountHourly
 * table, and Down removes them again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RevProxy.Controller.Data.Telemetry;

#nullable disable

namespace RevProxy.Controller.Data.Telemetry.Migrations
{
    /// <inheritdoc />
    public partial class AddRollupBandwidthBytes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-null, existing hourly rows are filled with the default 0,
            // so buckets written earlier read as zero bytes rather than unknown.
            migrationBuilder.AddColumn<long>(
                name: "RequestBytes",
                table: "RequestCountHourly",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<long>(
                name: "ResponseBytes",
                table: "RequestCountHourly",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards their byte totals; running Up again brings them back
            // only as zeros.
            migrationBuilder.DropColumn(
                name: "RequestBytes",
                table: "RequestCountHourly");

            migrationBuilder.DropColumn(
                name: "ResponseBytes",
                table: "RequestCountHourly");
        }
    }
}
