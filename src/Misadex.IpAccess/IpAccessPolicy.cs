using Misadex.IpAccess.Policy;

namespace Misadex.IpAccess;

/// <summary>
/// Who may reach the application: by country, by address, and by address for a path.
/// </summary>
public sealed class IpAccessPolicy
{
    /// <summary>
    /// Whether requests from countries not allowed are blocked.
    /// </summary>
    public bool GeoFencingEnabled { get; set; }

    /// <summary>
    /// The countries let in when geo-fencing is on.
    /// </summary>
    public List<string> AllowedCountries { get; set; } = [];

    /// <summary>
    /// The addresses let in wherever they come from.
    /// </summary>
    public List<IpEntry> AllowedAddresses { get; set; } = [];

    /// <summary>
    /// The only addresses let in on a path, by path, ignoring case.
    /// </summary>
    public Dictionary<string, List<IpEntry>> PathAddresses { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Who changed the policy last.
    /// </summary>
    public string ChangedBy { get; set; } = "";

    /// <summary>
    /// When the policy was changed last.
    /// </summary>
    public DateTime? ChangedAt { get; set; }
}
