namespace Misadex.IpAccess.Policy;

/// <summary>
/// One address or range that the policy lets in, with who added it and why.
/// </summary>
public sealed class IpEntry
{
    /// <summary>
    /// The address or range.
    /// </summary>
    public string Ip { get; set; } = "";

    /// <summary>
    /// Why it is there.
    /// </summary>
    public string Description { get; set; } = "";

    /// <summary>
    /// Who added it.
    /// </summary>
    public string CreatedBy { get; set; } = "";

    /// <summary>
    /// When it was added.
    /// </summary>
    public DateTime Created { get; set; }
}
