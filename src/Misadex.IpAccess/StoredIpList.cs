namespace Misadex.IpAccess;

/// <summary>
/// A downloaded list as it is kept, with the state of its last download.
/// </summary>
public sealed class StoredIpList
{
    /// <summary>
    /// Which list it is.
    /// </summary>
    public IpListKind Kind { get; set; }

    /// <summary>
    /// The version of the list.
    /// </summary>
    public string Version { get; set; } = "";

    /// <summary>
    /// The SHA-256 of the content.
    /// </summary>
    public string Sha256 { get; set; } = "";

    /// <summary>
    /// The file as it was downloaded.
    /// </summary>
    public byte[] Content { get; set; } = [];

    /// <summary>
    /// How many ranges the list holds.
    /// </summary>
    public int Count { get; set; }

    /// <summary>
    /// When the content was downloaded.
    /// </summary>
    public DateTime? DownloadedAt { get; set; }

    /// <summary>
    /// When a newer version was last looked for.
    /// </summary>
    public DateTime? CheckedAt { get; set; }

    /// <summary>
    /// What went wrong the last time, or "".
    /// </summary>
    public string LastError { get; set; } = "";
}
