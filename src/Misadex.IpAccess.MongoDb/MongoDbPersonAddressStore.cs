/*
 * Keeps one MongoDB document per person in the configured people collection, using the person
 * identifier as `_id`. ReadAsync and RemoveAsync address one document through that key. ListAsync
 * loads every document in the collection. SaveAsync replaces the person's whole document with an
 * upsert. FromDocument maps stored documents back to PersonAddresses for both read and list.
 */
using MongoDB.Bson;
using MongoDB.Driver;

namespace Misadex.IpAccess.MongoDb;

internal sealed class MongoDbPersonAddressStore : IPersonAddressStore
{
    private readonly IMongoCollection<BsonDocument> _people;

    public MongoDbPersonAddressStore(IMongoDatabase database, IpAccessMongoDbOptions options)
    {
        _people = database.GetCollection<BsonDocument>(options.PeopleCollection);
    }

    public async Task<PersonAddresses?> ReadAsync(string person, CancellationToken cancellationToken)
    {
        // When no document has this `_id`, the method returns null.
        var d = await _people.Find(ById(person)).FirstOrDefaultAsync(cancellationToken);
        return d is null ? null : FromDocument(d);
    }

    /// <summary>
    /// The empty filter matches every document, and all of them are loaded into memory before
    /// mapping, with no paging.
    /// </summary>
    public async Task<IReadOnlyList<PersonAddresses>> ListAsync(CancellationToken cancellationToken)
        => (await _people.Find(FilterDefinition<BsonDocument>.Empty).ToListAsync(cancellationToken))
            .Select(FromDocument).ToList();

    public Task SaveAsync(PersonAddresses addresses, CancellationToken cancellationToken)
    {
        var document = new BsonDocument
        {
            ["_id"] = addresses.Person,
            ["Name"] = addresses.Name,
            ["OnlyFromTheseAddresses"] = addresses.OnlyFromTheseAddresses,
            ["Entries"] = EntryDocuments.ToArray(addresses.Entries),
            ["ChangedBy"] = addresses.ChangedBy,
            ["ChangedAt"] = EntryDocuments.Date(addresses.ChangedAt)
        };
        // The first save for a person inserts the document, and later saves overwrite every field.
        return _people.ReplaceOneAsync(ById(addresses.Person), document, new ReplaceOptions { IsUpsert = true },
            cancellationToken);
    }

    /// <summary>
    /// Deleting a person who has no document matches nothing, and the DeleteResult is not
    /// inspected.
    /// </summary>
    public Task RemoveAsync(string person, CancellationToken cancellationToken)
        => _people.DeleteOneAsync(ById(person), cancellationToken);

    private static FilterDefinition<BsonDocument> ById(string person)
        => Builders<BsonDocument>.Filter.Eq("_id", person);

    /// <summary>
    /// Person is read back from `_id` with ToString, the same key that SaveAsync and ById use.
    /// </summary>
    private static PersonAddresses FromDocument(BsonDocument d) => new()
    {
        Person = d["_id"].ToString()!,
        Name = EntryDocuments.Text(d, "Name"),
        OnlyFromTheseAddresses = EntryDocuments.Flag(d, "OnlyFromTheseAddresses"),
        Entries = EntryDocuments.FromArray(d.GetValue("Entries", BsonNull.Value)),
        ChangedBy = EntryDocuments.Text(d, "ChangedBy"),
        ChangedAt = EntryDocuments.Date(d.GetValue("ChangedAt", BsonNull.Value))
    };
}
