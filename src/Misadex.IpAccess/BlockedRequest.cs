namespace Misadex.IpAccess;

/// <summary>
/// A request that was blocked.
/// </summary>
public sealed class BlockedRequest
{
    /// <summary>
    /// When it came.
    /// </summary>
    public DateTime At { get; set; }

    /// <summary>
    /// The address it came from.
    /// </summary>
    public string Ip { get; set; } = "";

    /// <summary>
    /// The country of that address.
    /// </summary>
    public string Country { get; set; } = "";

    /// <summary>
    /// The name of the <see cref="IpAccess.Verdict"/> that blocked it.
    /// </summary>
    public string Verdict { get; set; } = "";

    /// <summary>
    /// The path it asked for.
    /// </summary>
    public string Path { get; set; } = "";

    /// <summary>
    /// The signed-in user, or "".
    /// </summary>
    public string User { get; set; } = "";
}
