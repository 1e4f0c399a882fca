/*
 * Starts the controller, calls the anonymous health endpoint, then checks both databases: the main
 * one must hold only the platform organization, and the telemetry one must be empty, fully
 * migrated and matching its model.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using RevProxy.Controller.Data;

namespace RevProxy.Tests;

public sealed class StartTests
{
    [Fact]
    public async Task Start_applies_both_migrations_and_health_answers()
    {
        using var factory = new ControllerFactory();
        var response = await factory.CreateClient(new()).GetAsync("/health");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // SingleAsync throws unless exactly one organization row exists, so startup must seed
        // exactly one.
        var platform = await factory.WithDbAsync(db => db.Organizations.SingleAsync());
        Assert.Equal(RevProxyDbContext.PlatformOrganizationId, platform.OrganizationId);
        Assert.Equal(0, await factory.WithTelemetryAsync(db => db.AccessLog.CountAsync()));
        Assert.Empty(await factory.WithTelemetryAsync(db => db.Database.GetPendingMigrationsAsync()));
        Assert.False(await factory.WithTelemetryAsync(db => Task.FromResult(db.Database.HasPendingModelChanges())));
    }
}
