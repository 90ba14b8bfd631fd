namespace Misadex.IpAccess;

/// <summary>
/// The rules of the blocked-request log.
/// </summary>
public static class AccessLog
{
    /// <summary>
    /// How long a blocked request is kept.
    /// </summary>
    public static TimeSpan KeepFor { get; } = TimeSpan.FromDays(30);
}
