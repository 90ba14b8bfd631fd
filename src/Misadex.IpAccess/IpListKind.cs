namespace Misadex.IpAccess;

/// <summary>
/// The lists that are downloaded.
/// </summary>
public enum IpListKind
{
    /// <summary>
    /// The address-to-country ranges that geo-fencing reads.
    /// </summary>
    Countries,

    /// <summary>
    /// The private relay egress ranges.
    /// </summary>
    PrivateRelay,
}
