/*
 * Stores blocked requests in one collection and per-day private relay tallies in another. Blocked
 * requests are inserted in batches and expire through a TTL index on their At time, created lazily
 * before the first insert and then remembered for the life of the store. Each day's tally is one
 * upserted document keyed by the day string, whose counter grows and whose address set gains only
 * new addresses. Both read methods sort newest first and cap how many documents return.
 */
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Misadex.IpAccess.MongoDb;

/// <summary>
/// Holds the blocked requests in a collection of their own, and the private relay counts in another.
/// </summary>
/// <remarks>
/// A blocked request is a document that expires after <see cref="AccessLog.KeepFor"/>. The count for a day
/// is one document holding its counter and the addresses seen that day.
/// </remarks>
internal sealed class MongoDbAccessLogStore : IAccessLogStore
{
    /// <summary>
    /// A fixed name lets a repeated create match the existing index; MongoDB rejects a create that
    /// reuses this name with other options, such as a changed expiry.
    /// </summary>
    internal const string ByTimeIndex = "IpAccess_At_ttl";

    internal const string AtElement = "At";
    internal const string IpElement = "Ip";
    internal const string CountryElement = "Country";
    internal const string VerdictElement = "Verdict";
    internal const string PathElement = "Path";
    internal const string UserElement = "User";

    internal const string RequestsElement = "Requests";
    internal const string AddressesElement = "Addresses";

    private readonly IMongoCollection<BsonDocument> _blocked;
    private readonly IMongoCollection<BsonDocument> _days;
    /// <summary>
    /// Set only after a create succeeds, so a failed attempt is retried on the next batch; two
    /// racing first calls may both create, which the server accepts for an identical index.
    /// </summary>
    private volatile bool _indexed;

    public MongoDbAccessLogStore(IMongoDatabase database, IpAccessMongoDbOptions options)
    {
        _blocked = database.GetCollection<BsonDocument>(options.BlockedRequestsCollection);
        _days = database.GetCollection<BsonDocument>(options.PrivateRelayDaysCollection);
    }

    public async Task AddAsync(IReadOnlyList<BlockedRequest> requests, CancellationToken cancellationToken)
    {
        // The driver's InsertManyAsync rejects an empty batch, so an empty one returns before any
        // database work.
        if (requests.Count == 0)
        {
            return;
        }

        await EnsureIndexAsync(cancellationToken);

        var documents = requests.Select(ToDocument);

        // Unordered, so the server still tries the rest of the batch after one document fails; any
        // failure surfaces as an exception once the batch is done.
        await _blocked.InsertManyAsync(documents, new InsertManyOptions { IsOrdered = false }, cancellationToken);
    }

    public Task CountPrivateRelayAsync(string day, int requests, IReadOnlyCollection<string> addresses,
        CancellationToken cancellationToken)
    {
        // The cast stores the counter as a 64-bit integer to match the ToInt64 read. For example,
        // calls with 3 requests [a, b] and then 2 requests [b, c] leave Requests 5 and Addresses
        // [a, b, c].
        var update = Builders<BsonDocument>.Update
            .Inc(RequestsElement, (long)requests)
            .AddToSetEach(AddressesElement, addresses);

        // The upsert creates the day's document on its first call, with Inc starting from zero.
        return _days.UpdateOneAsync(Builders<BsonDocument>.Filter.Eq("_id", day), update,
            new UpdateOptions { IsUpsert = true }, cancellationToken);
    }

    /// <summary>
    /// The latest blocked requests, optionally limited to one verdict and a search.
    /// </summary>
    public async Task<IReadOnlyList<BlockedRequest>> LatestBlockedAsync(Verdict? verdict, string? search,
        int limit, CancellationToken cancellationToken = default)
    {
        var builder = Builders<BsonDocument>.Filter;
        var filter = builder.Empty;
        if (verdict is not null)
        {
            filter &= builder.Eq(VerdictElement, verdict.Value.ToString());
        }

        var term = search?.Trim();
        if (!string.IsNullOrEmpty(term))
        {
            var pattern = new BsonRegularExpression(Regex.Escape(term), "i");
            filter &= builder.Or(builder.Regex(IpElement, pattern), builder.Regex(UserElement, pattern));
        }

        // MongoDB treats a limit of 0 as no limit, so a zero limit returns every match.
        var documents = await _blocked.Find(filter)
            .Sort(Builders<BsonDocument>.Sort.Descending(AtElement))
            .Limit(limit)
            .ToListAsync(cancellationToken);

        return documents.Select(FromDocument).ToList();
    }

    /// <summary>
    /// The most recent days the private relay was seen, newest first, each with the addresses seen that day.
    /// </summary>
    public async Task<IReadOnlyList<PrivateRelayDay>> PrivateRelayDaysAsync(int days,
        CancellationToken cancellationToken = default)
    {
        // Ordering is by the day string, so newest first holds when day keys sort the same way as
        // the dates they name.
        var documents = await _days.Find(FilterDefinition<BsonDocument>.Empty)
            .Sort(Builders<BsonDocument>.Sort.Descending("_id"))
            .Limit(days)
            .ToListAsync(cancellationToken);

        return documents.Select(d => new PrivateRelayDay
        {
            Day = d["_id"].AsString,
            Requests = d.GetValue(RequestsElement, 0L).ToInt64(),
            Addresses = d.GetValue(AddressesElement, new BsonArray()).AsBsonArray
                .Select(a => a.AsString).ToList(),
        }).ToList();
    }

    internal async Task EnsureIndexAsync(CancellationToken cancellationToken)
    {
        if (_indexed)
        {
            return;
        }

        // The server's TTL monitor removes a document once its At date is older than
        // AccessLog.KeepFor. It runs periodically, so removal lags a little, and it only acts on
        // date values.
        var index = new CreateIndexModel<BsonDocument>(
            Builders<BsonDocument>.IndexKeys.Descending(AtElement),
            new CreateIndexOptions { Name = ByTimeIndex, ExpireAfter = AccessLog.KeepFor });
        await _blocked.Indexes.CreateOneAsync(index, cancellationToken: cancellationToken);
        _indexed = true;
    }

    private static BsonDocument ToDocument(BlockedRequest request) => new()
    {
        [AtElement] = new BsonDateTime(DateTime.SpecifyKind(request.At, DateTimeKind.Utc)),
        [IpElement] = request.Ip,
        [CountryElement] = request.Country,
        [VerdictElement] = request.Verdict,
        [PathElement] = request.Path,
        [UserElement] = request.User,
    };

    /// <summary>
    /// At is read without a default and throws when missing; the string fields fall back to empty
    /// only when absent.
    /// </summary>
    private static BlockedRequest FromDocument(BsonDocument document) => new()
    {
        At = document[AtElement].ToUniversalTime(),
        Ip = document.GetValue(IpElement, "").AsString,
        Country = document.GetValue(CountryElement, "").AsString,
        Verdict = document.GetValue(VerdictElement, "").AsString,
        Path = document.GetValue(PathElement, "").AsString,
        User = document.GetValue(UserElement, "").AsString,
    };
}
