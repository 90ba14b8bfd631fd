namespace Misadex.IpAccess;

/// <summary>
/// A list that cannot be kept.
/// </summary>
public sealed class IpListException : Exception
{
    /// <summary>
    /// Tells what went wrong.
    /// </summary>
    public IpListException(string message) : base(message)
    {
    }
}
