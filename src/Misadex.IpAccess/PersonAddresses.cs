using Misadex.IpAccess.Policy;

namespace Misadex.IpAccess;

/// <summary>
/// The addresses known for one person.
/// </summary>
public sealed class PersonAddresses
{
    /// <summary>
    /// The person's key.
    /// </summary>
    public string Person { get; set; } = "";

    /// <summary>
    /// The person's name.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Whether the person is let in only from these addresses.
    /// </summary>
    public bool OnlyFromTheseAddresses { get; set; }

    /// <summary>
    /// The person's addresses.
    /// </summary>
    public List<IpEntry> Entries { get; set; } = [];

    /// <summary>
    /// Who changed the record last.
    /// </summary>
    public string ChangedBy { get; set; } = "";

    /// <summary>
    /// When the record was changed last.
    /// </summary>
    public DateTime? ChangedAt { get; set; }
}
