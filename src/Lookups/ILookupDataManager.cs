using System.Linq.Expressions;

namespace OBSAVIK.Lookups;

/// <summary>
/// Supplies one page of lookup entities; implemented by the library's caller and registered with
/// <see cref="LookupsCacheExtensions.RegisterLookupsCache{TEntity, TLookupDataManager}"/>.
/// </summary>
/// <typeparam name="TEntity">The looked-up entity type.</typeparam>
public interface ILookupDataManager<TEntity> where TEntity : class
{
    /// <summary>
    /// Returns the size of the whole filtered set and the requested page of it.
    /// </summary>
    /// <param name="skipCount">The number of entities to skip.</param>
    /// <param name="maxResultCount">The maximum number of entities to return.</param>
    /// <param name="filterPredicate">The filter, or null for all entities.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<(int TotalCount, IReadOnlyList<TEntity> Items)> LookupAsync(int skipCount, int maxResultCount, Expression<Func<TEntity, bool>>? filterPredicate, CancellationToken cancellationToken);
}
