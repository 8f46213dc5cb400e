/*
 * Holds one page of lookup results and the total count of matches.
 */
namespace OBSAVIK.Lookups;

public class LookupResponseDto<TEntity> where TEntity : class
{
    public int TotalCount { get; internal set; }
    public IReadOnlyList<TEntity> Items { get; internal set; } = Array.Empty<TEntity>();
}
