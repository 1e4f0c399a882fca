/*
 * Pages an EF Core query with bounded skip and take values, returning the total row count together
 * with one projected page. Normalize is public, so callers can apply the same bounds on their own.
 */
using Microsoft.EntityFrameworkCore;
using RevProxy.Models;

namespace RevProxy.Controller.Data;

public static class PagedQueryExtensions
{
    public const int DefaultTake = 50;
    public const int MaxTake = 200;

    /// <summary>
    /// Null or negative skip becomes 0, null take becomes 50, and take is clamped to 1..200; for
    /// example (-5, 500) gives (0, 200) and (10, 0) gives (10, 1).
    /// </summary>
    public static (int Skip, int Take) Normalize(int? skip, int? take)
    {
        var normalizedSkip = Math.Max(0, skip ?? 0);
        var normalizedTake = Math.Clamp(take ?? DefaultTake, 1, MaxTake);
        return (normalizedSkip, normalizedTake);
    }

    public static async Task<PagedResultModel<TModel>> ToPagedResultAsync<TEntity, TModel>(
        this IQueryable<TEntity> source,
        int? skip,
        int? take,
        Func<TEntity, TModel> projector,
        CancellationToken cancellationToken)
    {
        var (normalizedSkip, normalizedTake) = Normalize(skip, take);

        // The count runs over the whole query before paging, so Total covers every matching row,
        // and it is a separate database round trip from the page fetch.
        var total = await source.CountAsync(cancellationToken);
        // No ordering is added here, so page order depends entirely on the ordering the caller
        // puts on source.
        var items = await source
            .Skip(normalizedSkip)
            .Take(normalizedTake)
            .ToListAsync(cancellationToken);

        return new PagedResultModel<TModel>
        {
            Items = [.. items.Select(projector)],
            Total = total,
            Skip = normalizedSkip,
            Take = normalizedTake,
        };
    }
}
