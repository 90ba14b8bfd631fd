namespace Misadex.IpAccess;

/// <summary>
/// What the policy says of a request.
/// </summary>
public enum Verdict
{
    /// <summary>
    /// Let in.
    /// </summary>
    Allowed,

    /// <summary>
    /// Blocked for its country.
    /// </summary>
    CountryBlocked,

    /// <summary>
    /// Blocked for its path.
    /// </summary>
    PathBlocked,

    /// <summary>
    /// Blocked because the person is let in only from other addresses.
    /// </summary>
    PersonBlocked,
}
