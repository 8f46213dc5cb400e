namespace OBSAVIK.Lookups;

/// <summary>
/// Represents a request DTO for lookup operations, supporting pagination, skipping, and filtering.
/// </summary>
public interface ILookupRequestDto
{
    /// <summary>
    /// Gets or sets the number of records to skip before starting to return results.
    /// </summary>
    int SkipCount { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of records to return.
    /// </summary>
    int MaxResultCount { get; set; }

    /// <summary>
    /// Gets or sets the name filter. This property is used to specify a full or partial name for matching.
    /// </summary>
    /// <value>
    /// A <see cref="System.String" /> representing the name filter. This can contain the whole name or just a part of it.
    /// </value>
    string? Filter { get; set; }
}
