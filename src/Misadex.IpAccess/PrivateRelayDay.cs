namespace Misadex.IpAccess;

/// <summary>
/// The private relay requests of one day.
/// </summary>
public sealed class PrivateRelayDay
{
    /// <summary>
    /// The day, as yyyy-MM-dd, so that text order is date order.
    /// </summary>
    public string Day { get; set; } = "";

    /// <summary>
    /// How many requests came that day.
    /// </summary>
    public long Requests { get; set; }

    /// <summary>
    /// The addresses seen that day, each once.
    /// </summary>
    public List<string> Addresses { get; set; } = [];
}
