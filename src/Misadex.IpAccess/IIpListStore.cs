namespace Misadex.IpAccess;

/// <summary>
/// Keeps the downloaded lists, one for each kind.
/// </summary>
public interface IIpListStore
{
    /// <summary>
    /// The list of that kind, with its content, or null when none was saved.
    /// </summary>
    Task<StoredIpList?> FindAsync(IpListKind kind, CancellationToken cancellationToken);

    /// <summary>
    /// Keeps the list in place of the one of its kind; throws <see cref="IpListException"/> when it is too large.
    /// </summary>
    Task SaveAsync(StoredIpList list, CancellationToken cancellationToken);

    /// <summary>
    /// Every list kept, without content.
    /// </summary>
    Task<IReadOnlyList<StoredIpList>> StatesAsync(CancellationToken cancellationToken);
}
