namespace Misadex.IpAccess;

/// <summary>
/// Keeps the one access policy.
/// </summary>
public interface IIpAccessPolicyStore
{
    /// <summary>
    /// The policy, or null before the first save.
    /// </summary>
    Task<IpAccessPolicy?> ReadAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Keeps the policy in place of the one before.
    /// </summary>
    Task SaveAsync(IpAccessPolicy policy, CancellationToken cancellationToken);
}
