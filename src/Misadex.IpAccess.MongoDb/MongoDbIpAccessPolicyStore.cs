/*
 * Stores a single IP access policy as one MongoDB document with a fixed `_id` in the configured
 * policy collection. ReadAsync fetches that document, returns null if it is absent, and otherwise
 * maps its fields into IpAccessPolicy through the EntryDocuments helpers. SaveAsync rebuilds the
 * whole document from the policy and writes it with an upsert replace, so any field it does not
 * write is dropped.
 */
using MongoDB.Bson;
using MongoDB.Driver;

namespace Misadex.IpAccess.MongoDb;

internal sealed class MongoDbIpAccessPolicyStore : IIpAccessPolicyStore
{
    /// <summary>
    /// Every read and write uses this one `_id`, so this store only ever touches a single policy
    /// document.
    /// </summary>
    internal const string Id = "policy";

    private readonly IMongoCollection<BsonDocument> _policy;

    public MongoDbIpAccessPolicyStore(IMongoDatabase database, IpAccessMongoDbOptions options)
    {
        _policy = database.GetCollection<BsonDocument>(options.PolicyCollection);
    }

    public async Task<IpAccessPolicy?> ReadAsync(CancellationToken cancellationToken)
    {
        // A null result means no policy has been saved yet, and the caller gets null rather than
        // an empty policy.
        var d = await _policy.Find(ById).FirstOrDefaultAsync(cancellationToken);
        if (d is null)
        {
            return null;
        }

        // Country values that are not strings are skipped, and path entries with an empty Path are
        // dropped. Paths that differ only in case, such as "/Admin" and "/admin", are grouped so
        // that only the first stored entry survives, which keeps ToDictionary from throwing on a
        // duplicate key.
        return new IpAccessPolicy
        {
            GeoFencingEnabled = EntryDocuments.Flag(d, "GeoFencingEnabled"),
            AllowedCountries = EntryDocuments.Array(d.GetValue("AllowedCountries", BsonNull.Value))
                .OfType<BsonString>().Select(c => c.Value).ToList(),
            AllowedAddresses = EntryDocuments.FromArray(d.GetValue("AllowedAddresses", BsonNull.Value)),
            PathAddresses = EntryDocuments.Array(d.GetValue("PathAddresses", BsonNull.Value))
                .OfType<BsonDocument>()
                .Select(p => (Path: EntryDocuments.Text(p, "Path"), Entries: EntryDocuments.FromArray(p.GetValue("Entries", BsonNull.Value))))
                .Where(p => p.Path.Length > 0)
                .GroupBy(p => p.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Entries, StringComparer.OrdinalIgnoreCase),
            ChangedBy = EntryDocuments.Text(d, "ChangedBy"),
            ChangedAt = EntryDocuments.Date(d.GetValue("ChangedAt", BsonNull.Value))
        };
    }

    public Task SaveAsync(IpAccessPolicy policy, CancellationToken cancellationToken)
    {
        var document = new BsonDocument
        {
            ["_id"] = Id,
            ["GeoFencingEnabled"] = policy.GeoFencingEnabled,
            ["AllowedCountries"] = new BsonArray(policy.AllowedCountries),
            ["AllowedAddresses"] = EntryDocuments.ToArray(policy.AllowedAddresses),
            ["PathAddresses"] = new BsonArray(policy.PathAddresses.Select(p => new BsonDocument
            {
                ["Path"] = p.Key,
                ["Entries"] = EntryDocuments.ToArray(p.Value)
            })),
            ["ChangedBy"] = policy.ChangedBy,
            ["ChangedAt"] = EntryDocuments.Date(policy.ChangedAt)
        };
        // The upsert inserts the document when it is missing and otherwise replaces all of its
        // fields.
        return _policy.ReplaceOneAsync(ById, document, new ReplaceOptions { IsUpsert = true }, cancellationToken);
    }

    /// <summary>
    /// A new filter on the fixed `_id` is built on each access.
    /// </summary>
    private static FilterDefinition<BsonDocument> ById => Builders<BsonDocument>.Filter.Eq("_id", Id);
}
