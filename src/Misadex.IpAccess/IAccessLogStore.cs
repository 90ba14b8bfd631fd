namespace Misadex.IpAccess;

/// <summary>
/// Keeps the blocked requests and the count of private relay requests by day.
/// </summary>
public interface IAccessLogStore
{
    /// <summary>
    /// Keeps a batch of blocked requests.
    /// </summary>
    Task AddAsync(IReadOnlyList<BlockedRequest> requests, CancellationToken cancellationToken);

    /// <summary>
    /// Adds requests and addresses to the count of a day (yyyy-MM-dd).
    /// </summary>
    Task CountPrivateRelayAsync(string day, int requests, IReadOnlyCollection<string> addresses,
        CancellationToken cancellationToken);

    /// <summary>
    /// The latest blocked requests, newest first, optionally of one verdict and matching a search in Ip or User.
    /// </summary>
    Task<IReadOnlyList<BlockedRequest>> LatestBlockedAsync(Verdict? verdict, string? search, int limit,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The last days the private relay was seen, newest first.
    /// </summary>
    Task<IReadOnlyList<PrivateRelayDay>> PrivateRelayDaysAsync(int days, CancellationToken cancellationToken = default);
}
