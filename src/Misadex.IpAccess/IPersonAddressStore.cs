namespace Misadex.IpAccess;

/// <summary>
/// Keeps the addresses of each person.
/// </summary>
public interface IPersonAddressStore
{
    /// <summary>
    /// The person's addresses, or null when the person has no record.
    /// </summary>
    Task<PersonAddresses?> ReadAsync(string person, CancellationToken cancellationToken);

    /// <summary>
    /// Every person's addresses.
    /// </summary>
    Task<IReadOnlyList<PersonAddresses>> ListAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Keeps the person's addresses in place of those before.
    /// </summary>
    Task SaveAsync(PersonAddresses addresses, CancellationToken cancellationToken);

    /// <summary>
    /// Deletes the person's record; a person with none is no error.
    /// </summary>
    Task RemoveAsync(string person, CancellationToken cancellationToken);
}
