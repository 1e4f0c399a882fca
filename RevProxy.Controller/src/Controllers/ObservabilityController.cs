using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RevProxy.Controller.Data;
using RevProxy.Controller.Data.Telemetry;
using RevProxy.Controller.Services.Observability;
using RevProxy.Controller.Services.Telemetry;
using RevProxy.Models;

namespace RevProxy.Controller.Controllers
{
	/// <summary>
	/// Read-side observability API over the telemetry data: per-site request traffic,
	/// error breakdowns, fleet rollups, latency and worker health.
	/// The controller reads EF Core against the telemetry
	/// database (<see cref="TelemetryDbContext"/>) and the production database
	/// (<see cref="RevProxyDbContext"/>) for site- and worker-name enrichment. GET only;
	/// the download endpoint returns a file, all others are JSON.
	/// </summary>
	[ApiController]
	[Route("api/observability")]
	[Authorize(Policy = "RevProxy.ReadOnlyViewer")]
	public sealed class ObservabilityController : ControllerBase
	{
		// Whitelisted to the four windows the UI exposes.
		private static readonly HashSet<int> ValidDownloadWindowHours = new() { 1, 6, 24, 168 };

		private readonly TelemetryDbContext m_telemetryDbContext;
		private readonly RevProxyDbContext m_prodDbContext;
		private readonly IOptionsMonitor<TelemetryRetentionOptions> m_retentionOptions;
		private readonly ILogger<ObservabilityController> m_logger;

		public ObservabilityController(
			TelemetryDbContext telemetryDbContext,
			RevProxyDbContext prodDbContext,
			IOptionsMonitor<TelemetryRetentionOptions> retentionOptions,
			ILogger<ObservabilityController> logger)
		{
			m_telemetryDbContext = telemetryDbContext;
			m_prodDbContext = prodDbContext;
			m_retentionOptions = retentionOptions;
			m_logger = logger;
		}

        // ------------------------------------------------------------------
        // Site traffic summary
        // ------------------------------------------------------------------

        [HttpGet("sites/traffic")]
		public async Task<ActionResult<SiteTrafficSummaryResponseModel>> GetSiteTraffic(
			[FromQuery] int windowHours = 24,
			CancellationToken cancellationToken = default)
		{
			if(windowHours < 1 || windowHours > 720)
				return Problem("windowHours must be between 1 and 720 (30 days).", statusCode: StatusCodes.Status400BadRequest);

			// The cutoff is not truncated, so the bucket straddling the window start is left out.
			// At 14:25 with 24h, yesterday's 14:00 bucket is excluded and the first bucket is
			// 15:00.
			var cutoff = DateTime.UtcNow.AddHours(-windowHours);

			var perSite = await m_telemetryDbContext.RequestCountHourly
				.Where(row => row.BucketHour >= cutoff)
				.GroupBy(row => row.SiteId)
				.Select(g => new
				{
					SiteId = g.Key,
					Total = g.Sum(r => r.Total),
					Status2xx = g.Sum(r => r.Status2xx),
					Status3xx = g.Sum(r => r.Status3xx),
					Status4xx = g.Sum(r => r.Status4xx),
					Status5xx = g.Sum(r => r.Status5xx),
					StatusOther = g.Sum(r => r.StatusOther)
				})
				.ToListAsync(cancellationToken);

			// Tiny enrichment lookup with display names. Sites without a name
			// are reported as "(unknown)".
			var siteIds = perSite.Select(s => s.SiteId).ToArray();
			// Contains over the id array becomes an IN filter. When the window has no traffic the
			// array is empty and so is the lookup. Ids missing from the production database fall
			// back to "(unknown)".
			var displayNames = await m_prodDbContext.Sites
				.Where(s => siteIds.Contains(s.SiteId))
				.Select(s => new { s.SiteId, s.DisplayName })
				.ToDictionaryAsync(s => s.SiteId, s => s.DisplayName, cancellationToken);

			// Sites are sorted by total requests descending; sites with equal totals have no
			// defined order.
			var response = new SiteTrafficSummaryResponseModel
			{
				WindowHours = windowHours,
				PerSite = perSite.OrderByDescending(row => row.Total).Select(row => new SiteTrafficSummaryModel
				{
					SiteId = row.SiteId,
					DisplayName = displayNames.TryGetValue(row.SiteId, out var name) ? name : "(unknown)",
					Total = row.Total,
					Status2xx = row.Status2xx,
					Status3xx = row.Status3xx,
					Status4xx = row.Status4xx,
					Status5xx = row.Status5xx,
					StatusOther = row.StatusOther
				}).ToArray()
			};

			return Ok(response);
		}

		// ------------------------------------------------------------------
		// Errors timeseries - 4xx/5xx per bucket.
		//    Windows up to 30d; windows of at most 72h use hourly buckets, longer
		//    windows fall through to day buckets so the 30d chart stays readable.
		// ------------------------------------------------------------------

		[HttpGet("errors/timeseries")]
		public async Task<ActionResult<ErrorsTimeseriesResponseModel>> GetErrorsTimeseries(
			[FromQuery] int windowHours = 24,
			CancellationToken cancellationToken = default)
		{
			if(windowHours < 1 || windowHours > 720)
				return Problem("windowHours must be between 1 and 720 (30 days).", statusCode: StatusCodes.Status400BadRequest);

            // 72h is still hourly and 73h switches to days.
            var resolution = windowHours > 72 ? "day" : "hour";

            // Truncating first keeps the bucket at the window start. At 14:25 with 24h, the cutoff
            // is yesterday 14:00, so up to 25 buckets come back, counting the current partial
            // hour.
            var cutoff = TruncateToHour(DateTime.UtcNow).AddHours(-windowHours);

            var rows = await m_telemetryDbContext.RequestCountHourly
                .Where(row => row.BucketHour >= cutoff)
                .GroupBy(row => row.BucketHour)
                .Select(g => new
                {
                    BucketHour = g.Key,
                    Status4xx = g.Sum(r => r.Status4xx),
                    Status5xx = g.Sum(r => r.Status5xx)
                })
                .OrderBy(row => row.BucketHour)
                .ToListAsync(cancellationToken);

            // Day buckets are UTC calendar days built from the hourly rows, so the first and last
            // day are usually partial. A 96h window ending mid-day spans five days.
            IReadOnlyList<ErrorsTimeseriesPointModel> points = resolution == "hour"
                ? rows.Select(r => new ErrorsTimeseriesPointModel
                {
                    Bucket = r.BucketHour,
                    Status4xx = r.Status4xx,
                    Status5xx = r.Status5xx
                }).ToArray()
                : rows.GroupBy(r => new DateTime(r.BucketHour.Year, r.BucketHour.Month, r.BucketHour.Day, 0, 0, 0, DateTimeKind.Utc))
                    .OrderBy(g => g.Key)
                    .Select(g => new ErrorsTimeseriesPointModel
                    {
                        Bucket = g.Key,
                        Status4xx = g.Sum(r => r.Status4xx),
                        Status5xx = g.Sum(r => r.Status5xx)
                    }).ToArray();

            return Ok(new ErrorsTimeseriesResponseModel
            {
                WindowHours = windowHours,
                Resolution = resolution,
                Points = points
            });
        }

		// ------------------------------------------------------------------
		// Top sites by error volume (4xx + 5xx).
		// ------------------------------------------------------------------

		[HttpGet("errors/top-sites")]
		public async Task<ActionResult<ErrorsTopSitesResponseModel>> GetErrorsTopSites(
			[FromQuery] int windowHours = 24,
			[FromQuery] int take = 10,
			CancellationToken cancellationToken = default)
		{
			if(windowHours < 1 || windowHours > 720)
				return Problem("windowHours must be between 1 and 720.", statusCode: StatusCodes.Status400BadRequest);
			// Out-of-range values are clamped, not rejected: 0 becomes 1 and 500 becomes 100.
			take = Math.Clamp(take, 1, 100);

			var cutoff = DateTime.UtcNow.AddHours(-windowHours);
			var aggregated = await m_telemetryDbContext.RequestCountHourly
				.Where(row => row.BucketHour >= cutoff)
				.GroupBy(row => row.SiteId)
				.Select(g => new
				{
					SiteId = g.Key,
					Status4xx = g.Sum(r => r.Status4xx),
					Status5xx = g.Sum(r => r.Status5xx),
					Total = g.Sum(r => r.Total)
				})
				.ToListAsync(cancellationToken);

			var siteIds = aggregated.Select(r => r.SiteId).ToArray();
			var displayNames = await m_prodDbContext.Sites
				.Where(s => siteIds.Contains(s.SiteId))
				.Select(s => new { s.SiteId, s.DisplayName })
				.ToDictionaryAsync(s => s.SiteId, s => s.DisplayName, cancellationToken);

			// Every site in the window is aggregated and named before Take, so the limit applies
			// after ranking. Ties on error count are broken by display name, which keeps the order
			// stable between calls.
			var entries = aggregated.Select(r => new ErrorsTopSitesEntry
			{
				SiteId = r.SiteId,
				DisplayName = displayNames.TryGetValue(r.SiteId, out var name) ? name : "(unknown)",
				Status4xx = r.Status4xx,
				Status5xx = r.Status5xx,
				TotalTraffic = r.Total
			})
				.OrderByDescending(e => e.Status4xx + e.Status5xx)
				.ThenBy(e => e.DisplayName)
				.Take(take)
				.ToArray();

			return Ok(new ErrorsTopSitesResponseModel
			{
				WindowHours = windowHours,
				Entries = entries
			});
		}

		// ------------------------------------------------------------------
		// Legacy endpoints (read from access_log directly)
		// ------------------------------------------------------------------

		/// <summary>
		/// Replaced by <c>/errors/timeseries</c> + the per-site <c>/hubs/access-log</c>
		/// realtime stream. Kept answering so any out-of-band
		/// script still works.
		/// </summary>
		[HttpGet("errors")]
		[Obsolete("Replaced by /api/observability/errors/timeseries + the per-site /hubs/access-log live stream as of the observability redesign. Kept answering for any out-of-band scripts that still depend on it.")]
		public async Task<ActionResult<RecentErrorsResponseModel>> GetRecentErrors(
			[FromQuery] int take = 100,
			[FromQuery] int minStatus = 400,
			CancellationToken cancellationToken = default)
		{
			// Only take is clamped; minStatus is used as given, so minStatus=0 returns the newest
			// rows of any status.
			take = Math.Clamp(take, 1, 1000);

			var rows = await m_telemetryDbContext.AccessLog
				.Where(row => row.Status >= minStatus)
				.OrderByDescending(row => row.OccurredAt)
				.Take(take)
				.Select(row => new
				{
					row.OccurredAt,
					row.SiteId,
					row.Host,
					row.Method,
					row.Path,
					row.Status,
					row.DurationMs,
					row.ClientIp
				})
				.ToListAsync(cancellationToken);

			// Rows without a site id are skipped for the lookup and get a null display name below,
			// not "(unknown)".
			var siteIds = rows
				.Where(r => r.SiteId.HasValue)
				.Select(r => r.SiteId!.Value)
				.Distinct()
				.ToArray();

			var displayNames = await m_prodDbContext.Sites
				.Where(s => siteIds.Contains(s.SiteId))
				.Select(s => new { s.SiteId, s.DisplayName })
				.ToDictionaryAsync(s => s.SiteId, s => s.DisplayName, cancellationToken);

			var errors = rows.Select(row => new RecentErrorModel
			{
				OccurredAt = new DateTimeOffset(DateTime.SpecifyKind(row.OccurredAt, DateTimeKind.Utc)),
				SiteId = row.SiteId,
				SiteDisplayName = row.SiteId is { } sid && displayNames.TryGetValue(sid, out var name) ? name : null,
				Host = row.Host,
				Method = row.Method,
				Path = row.Path,
				Status = row.Status,
				DurationMs = row.DurationMs,
				ClientIp = row.ClientIp
			}).ToArray();

			return Ok(new RecentErrorsResponseModel { Errors = errors });
		}

		// ------------------------------------------------------------------
		// Site-scoped and fleet endpoints.
		//   1. /sites/{id}/traffic-series   - time-bucketed traffic line + status mix
		//   2. /fleet/summary               - fleet-wide totals + average latency
		//   3. /sites/{id}/latency          - average proxy duration for one site
        //   4. /sites/{id}/access-log/download - plaintext file download
        //   5. /workers/health              - worker health rollup
		// ------------------------------------------------------------------

		[HttpGet("sites/{siteId:guid}/traffic-series")]
		public async Task<ActionResult<SiteTrafficSeriesResponseModel>> GetSiteTrafficSeries(
			Guid siteId,
			[FromQuery] int windowHours = 24,
			CancellationToken cancellationToken = default)
		{
			if (windowHours < 1 || windowHours > 720)
				return Problem("windowHours must be between 1 and 720 (30 days).", statusCode: StatusCodes.Status400BadRequest);

			var site = await m_prodDbContext.Sites
				.Where(s => s.SiteId == siteId)
				.Select(s => new { s.SiteId, s.DisplayName })
				.FirstOrDefaultAsync(cancellationToken);

			// The site must exist in the production database, so telemetry rows for a deleted site
			// yield 404 here.
			if (site == null)
				return NotFound();

			string resolution = windowHours > 72 ? "day" : "hour";

			var cutoff = DateTime.UtcNow.AddHours(-windowHours);
			// Ordering here keeps the hourly points chronological, since the hour branch below
			// does not reorder.
			var rows = await m_telemetryDbContext.RequestCountHourly
				.Where(row => row.SiteId == siteId && row.BucketHour >= cutoff)
                .OrderBy(row => row.BucketHour)
				.Select(row => new
				{
					row.BucketHour,
					row.Total,
					row.Status2xx,
					row.Status3xx,
					row.Status4xx,
					row.Status5xx,
					row.StatusOther,
					row.RequestBytes,
					row.ResponseBytes
				})
				.ToListAsync(cancellationToken);

            var points = resolution == "hour"
                ? rows.Select(r => new SiteTrafficSeriesPointModel {
                    Bucket = r.BucketHour,
                    Total = r.Total,
                    Status2xx = r.Status2xx,
                    Status3xx = r.Status3xx,
                    Status4xx = r.Status4xx,
                    Status5xx = r.Status5xx,
                    StatusOther = r.StatusOther,
                    RequestBytes = r.RequestBytes,
                    ResponseBytes = r.ResponseBytes
                }).ToArray()
                : rows.GroupBy(r => new DateTime(r.BucketHour.Year, r.BucketHour.Month, r.BucketHour.Day, 0, 0, 0, DateTimeKind.Utc))
                    .OrderBy(g => g.Key)
                    .Select(g => new SiteTrafficSeriesPointModel
                    {
                        Bucket = g.Key,
                        Total = g.Sum(r => r.Total),
                        Status2xx = g.Sum(r => r.Status2xx),
                        Status3xx = g.Sum(r => r.Status3xx),
                        Status4xx = g.Sum(r => r.Status4xx),
                        Status5xx = g.Sum(r => r.Status5xx),
                        StatusOther = g.Sum(r => r.StatusOther),
                        RequestBytes = g.Sum(r => r.RequestBytes),
                        ResponseBytes = g.Sum(r => r.ResponseBytes)
                    }).ToArray();

            return Ok(new SiteTrafficSeriesResponseModel
			{
				SiteId = site.SiteId,
				DisplayName = site.DisplayName,
				WindowHours = windowHours,
				Resolution = resolution,
				Points = points
			});
		}

		[HttpGet("fleet/summary")]
		public async Task<ActionResult<FleetTrafficSummaryResponseModel>> GetFleetSummary(
			[FromQuery] int windowHours = 24,
			CancellationToken cancellationToken = default)
		{
			if (windowHours < 1 || windowHours > 720)
				return Problem("windowHours must be between 1 and 720 (30 days).", statusCode: StatusCodes.Status400BadRequest);

			var cutoff = TruncateToHour(DateTime.UtcNow).AddHours(-windowHours);

			// Fleet totals: one aggregate row over all hourly buckets in the window.
			var globalTotals = await m_telemetryDbContext.RequestCountHourly
				.Where(row => row.BucketHour >= cutoff)
				.GroupBy(_ => 1)
				.Select(g => new
				{
					TotalRequests = g.Sum(r => r.Total),
					TotalRequestBytes = g.Sum(r => r.RequestBytes),
					TotalResponseBytes = g.Sum(r => r.ResponseBytes),
					Status2xx = g.Sum(r => r.Status2xx),
					Status3xx = g.Sum(r => r.Status3xx),
					Status4xx = g.Sum(r => r.Status4xx),
					Status5xx = g.Sum(r => r.Status5xx),
					StatusOther = g.Sum(r => r.StatusOther)
				})
				.FirstOrDefaultAsync(cancellationToken);

			// Latency comes from raw access_log rows, not the hourly rollup, so LatencySampleCount
			// can differ from TotalRequests.
			var sampleRows = await m_telemetryDbContext.AccessLog
				.Where(r => r.OccurredAt >= cutoff)
				.GroupBy(_ => 1)
				.Select(g => new { Count = (long)g.Count(), Avg = g.Average(r => r.DurationMs) })
				.FirstOrDefaultAsync(cancellationToken);

			return Ok(new FleetTrafficSummaryResponseModel
			{
				WindowHours = windowHours,
				TotalRequests = globalTotals?.TotalRequests ?? 0,
				TotalRequestBytes = globalTotals?.TotalRequestBytes ?? 0,
				TotalResponseBytes = globalTotals?.TotalResponseBytes ?? 0,
				Status2xx = globalTotals?.Status2xx ?? 0,
				Status3xx = globalTotals?.Status3xx ?? 0,
				Status4xx = globalTotals?.Status4xx ?? 0,
				Status5xx = globalTotals?.Status5xx ?? 0,
				StatusOther = globalTotals?.StatusOther ?? 0,
				LatencySampleCount = sampleRows?.Count ?? 0,
				AverageLatencyMs = sampleRows?.Avg ?? 0
			});
		}

		[HttpGet("sites/{siteId:guid}/latency")]
		public async Task<ActionResult<SiteLatencyResponseModel>> GetSiteLatency(
			Guid siteId,
			[FromQuery] int windowHours = 24,
			CancellationToken cancellationToken = default)
		{
			if (windowHours < 1 || windowHours > 720)
				return Problem("windowHours must be between 1 and 720 (30 days).", statusCode: StatusCodes.Status400BadRequest);

			var cutoff = DateTime.UtcNow.AddHours(-windowHours);
			// With no matching rows there is no group, so SampleCount and AverageMs are both 0.
			// Callers must use SampleCount to tell "no data" from a real zero. Unlike
			// traffic-series, an unknown site id still returns 200.
			var agg = await m_telemetryDbContext.AccessLog
				.Where(row => row.SiteId == siteId && row.OccurredAt >= cutoff)
				.GroupBy(_ => 1)
				.Select(g => new { Count = (long)g.Count(), Avg = g.Average(r => r.DurationMs) })
				.FirstOrDefaultAsync(cancellationToken);

			return Ok(new SiteLatencyResponseModel
			{
				SiteId = siteId,
				WindowHours = windowHours,
				SampleCount = agg?.Count ?? 0,
				AverageMs = agg?.Avg ?? 0
			});
		}

		[HttpGet("workers/health")]
		public async Task<ActionResult<WorkerHealthResponseModel>> GetWorkerHealth(CancellationToken cancellationToken = default)
		{
			// Fold worker_health_minutely to the most recent sample per worker, then enrich with
			// the current worker Name from the production DB. The endpoint surfaces every worker
			// that has emitted a sample in the last six hours - workers that have since gone offline
			// still appear, with stale snapshots, so the UI can show the gap honestly.
			var cutoff = DateTime.UtcNow.AddHours(-6);
			// Every sample of the last six hours is loaded, newest first, and reduced in memory
			// below.
			var recentSamples = await m_telemetryDbContext.WorkerHealthMinutely
				.Where(row => row.BucketMinute >= cutoff)
				.OrderByDescending(row => row.BucketMinute)
				.ToListAsync(cancellationToken);

			// The database query is ordered newest first, and LINQ GroupBy keeps source order
			// within each group, so First() is the latest sample per worker. If the
			// OrderByDescending is moved or removed, an arbitrary sample is picked instead.
			var latestSamples = recentSamples
				.GroupBy(row => row.WorkerId)
				.Select(g => g.First())
				.ToList();

			var workerIds = latestSamples.Select(s => s.WorkerId).ToArray();
			var workerNames = await m_prodDbContext.Workers
				.Where(w => workerIds.Contains(w.WorkerId))
				.Select(w => new { w.WorkerId, w.WorkerName })
				.ToDictionaryAsync(w => w.WorkerId, w => w.WorkerName, cancellationToken);

			var workers = latestSamples.Select(row => new WorkerHealthSnapshotModel
			{
				WorkerId = row.WorkerId,
				WorkerName = workerNames.TryGetValue(row.WorkerId, out var name) ? name : "(unknown)",
				BucketMinute = row.BucketMinute,
				IsHealthy = row.IsHealthy,
				AppliedConfigGeneration = row.AppliedConfigGeneration,
				AppliedCertificateGeneration = row.AppliedCertificateGeneration,
				LastError = row.LastError
			}).OrderBy(w => w.WorkerName).ToArray();

			// This must stay equal to the six hours used for the cutoff above; change both
			// together.
			return Ok(new WorkerHealthResponseModel
			{
				ObservedWindowMinutes = 360,
				Workers = workers
			});
		}

		/// <summary>
		/// Streams the last <paramref name="windowHours"/> hours of access-log rows for one
		/// site as plaintext in <c>access.log</c> format (<see cref="AccessLogFormatter"/>).
		/// The file is synthesised from the telemetry <c>access_log</c> table.
		/// <strong>Security:</strong> <paramref name="siteId"/> comes from the
		/// route and the query filters on it - no caller-supplied path fragments touch the
		/// filesystem. A <paramref name="windowHours"/> outside the whitelist returns 400.
		/// <strong>Streaming:</strong> rows are pulled + formatted + flushed in chunks
		/// via <c>AsNoTracking()</c> + <c>AsAsyncEnumerable()</c>, so a 7-day
		/// busy-site download doesn't buffer the whole result set at once.
		/// <strong>Retention safety:</strong> the effective window is clamped to
		/// the configured raw access-log retention. Asking for a 7-day file when 24h is retained returns
		/// the 24h the database still has, logging the clamp rather than pretending older data exists.
		/// </summary>
		/// <param name="siteId">RevProxy site id from the URL path</param>
		/// <param name="windowHours">Window (hours) the file includes. Whitelisted to the four
		/// values the UI exposes.</param>
        [HttpGet("sites/{siteId:guid}/access-log/download")]
		public async Task DownloadAccessLog(
			Guid siteId,
			[FromQuery] int windowHours,
			CancellationToken cancellationToken)
		{
			// Validate windowHours against the only values the UI offers; missing/out-of-range
			// values return 400 so a crafted query can't push request load up.
			if(!ValidDownloadWindowHours.Contains(windowHours))
			{
				// Plain text rather than Problem, set before anything is written to the body.
				Response.StatusCode = StatusCodes.Status400BadRequest;
				await Response.WriteAsync($"windowHours must be one of: {string.Join(", ", ValidDownloadWindowHours.OrderBy(h => h))}.", cancellationToken);
				return;
			}

			// Clamp the requested window to the live retention horizon. A 7-day download when 24h is retained should
			// return "from retention start" rather than nothing.
			var retention = m_retentionOptions.CurrentValue.RawAccessLog;
			// Hours are floored with a minimum of 1, so 36.5h of retention gives 36 and 30 minutes
			// gives 1. With retention at 24h, a 168h request becomes 24 and the clamp is logged.
			var retentionHours = Math.Max(1, (int)Math.Floor(retention.TotalHours));
			var effectiveWindowHours = Math.Min(windowHours, retentionHours);
			if(effectiveWindowHours < windowHours)
				m_logger.LogInformation("Access-log download for site {SiteId}: requested {Requested}h, clamped to retention {Effective}h.", siteId, windowHours, effectiveWindowHours);

            var fromUtc = DateTime.UtcNow.AddHours(-effectiveWindowHours);

			// The name carries the effective window, so a clamped 168h request downloads as
			// "-24h". The N format gives 32 hex digits without hyphens, and invariant culture
			// keeps the timestamp digits ASCII.
			var filename = $"access-{siteId:N}-{effectiveWindowHours}h-{DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)}.log";

			// The success body is a plain text stream with an attachment disposition.
			Response.StatusCode = StatusCodes.Status200OK;
			// Status and headers are set before the first body write because they cannot change
			// once the response has started. An exception mid-stream therefore leaves the client
			// with a truncated 200 file.
			Response.ContentType = "text/plain; charset=utf-8";
			Response.Headers[Microsoft.Net.Http.Headers.HeaderNames.ContentDisposition] =
				$"attachment; filename=\"{filename}\"";

			// AsNoTracking keeps the change tracker from holding every streamed row for the life
			// of the request.
			var query = m_telemetryDbContext.AccessLog
				.AsNoTracking()
				.Where(row => row.SiteId == siteId && row.OccurredAt >= fromUtc)
				.OrderBy(row => row.OccurredAt);

			// Flush in chunks: large enough to amortise write overhead,
			// small enough to get the first bytes to the client early.
			const int FlushEveryN = 256;

			// leaveOpen keeps the response body, which ASP.NET Core owns, open when the writer is
			// disposed. Encoding.UTF8 carries a preamble, so the file begins with a UTF-8 byte
			// order mark.
			await using var writer = new StreamWriter(Response.Body, System.Text.Encoding.UTF8, leaveOpen: true)
			{
				AutoFlush = false // Avoids a write-through per row - manual flushing every FlushEveryN rows below.
			};

			var sinceFlush = 0;
			// Rows stream from the database one at a time. The token stops enumeration when the
			// client disconnects, so an abandoned download releases the query.
			await foreach(var row in query.AsAsyncEnumerable().WithCancellation(cancellationToken))
			{
				// AccessLogFormatter.Format is the canonical writer for the on-disk format and is reused here so the formatted output stays
				// identical to what the proxy writes natively.
				var line = AccessLogFormatter.Format(row.ToLineModel());
				await writer.WriteLineAsync(line.AsMemory(), cancellationToken);

				// Worked example: 1000 rows flush at 256, 512 and 768, and the last 232 go out in
				// the final flush.
				if(++sinceFlush >= FlushEveryN)
				{
					await writer.FlushAsync(cancellationToken);
					sinceFlush = 0;
				}
			}

			// Final flush for any trailing rows not yet synced; cheap even when there are none.
			await writer.FlushAsync(cancellationToken);
		}

		// ------------------------------------------------------------------
		// Helpers
		// ------------------------------------------------------------------

		private static DateTime TruncateToHour(DateTime value) =>
			new(value.Year, value.Month, value.Day, value.Hour, 0, 0, DateTimeKind.Utc);
	}
}
