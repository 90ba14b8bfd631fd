/*
 * Persists each downloaded IP list as one document whose _id is the list kind's name, holding its
 * packed bytes alongside version, hash, count, timestamps and last error. Saving first checks the
 * size, then replaces that document wholesale by upsert, so other kinds stay untouched. FindAsync
 * reads one kind with its bytes. StatesAsync reads every kind with the bytes projected away, for
 * status views. Documents whose _id names no known kind are skipped on read.
 */
using MongoDB.Bson;
using MongoDB.Driver;

namespace Misadex.IpAccess.MongoDb;

/// <summary>
/// Holds each list in one document of its own, with the file kept as bytes.
/// </summary>
/// <remarks>
/// A change replaces the document with a known <c>_id</c>, so it leaves the other lists alone.
/// </remarks>
internal sealed class MongoDbIpListStore : IIpListStore
{
    /// <summary>
    /// This is 15 × 1048576 bytes, below MongoDB's 16 MB document cap. It is checked before
    /// writing, so an oversize list fails with IpListException instead of a server error.
    /// </summary>
    internal const int MaxContentBytes = 15728640;

    internal const string VersionElement = "Version";
    internal const string Sha256Element = "Sha256";
    internal const string ContentElement = "Content";
    internal const string CountElement = "Count";
    internal const string DownloadedAtElement = "DownloadedAt";
    internal const string CheckedAtElement = "CheckedAt";
    internal const string LastErrorElement = "LastError";

    private readonly IMongoCollection<BsonDocument> _lists;

    public MongoDbIpListStore(IMongoDatabase database, IpAccessMongoDbOptions options)
    {
        _lists = database.GetCollection<BsonDocument>(options.ListsCollection);
    }

    public async Task<StoredIpList?> FindAsync(IpListKind kind, CancellationToken cancellationToken)
    {
        var document = await _lists.Find(ById(kind)).FirstOrDefaultAsync(cancellationToken);

        return document is null ? null : FromDocument(document, true);
    }

    public Task SaveAsync(StoredIpList list, CancellationToken cancellationToken)
    {
        if (list.Content.Length > MaxContentBytes)
        {
            // Integer division rounds the size down, so 15728641 bytes is rejected yet reported as
            // 15 MB.
            throw new IpListException(
                $"The {list.Kind} list is {list.Content.Length / 1048576} MB packed, more than " +
                "can be stored. The copy in use stays.");
        }

        return _lists.ReplaceOneAsync(ById(list.Kind), ToDocument(list),
            new ReplaceOptions { IsUpsert = true }, cancellationToken);
    }

    public async Task<IReadOnlyList<StoredIpList>> StatesAsync(CancellationToken cancellationToken)
    {
        var documents = await _lists.Find(FilterDefinition<BsonDocument>.Empty)
            .Project(Builders<BsonDocument>.Projection.Exclude(ContentElement))
            .ToListAsync(cancellationToken);

        // OfType drops the nulls that unknown kinds produce.
        return documents.Select(d => FromDocument(d, false)).OfType<StoredIpList>().ToList();
    }

    private static FilterDefinition<BsonDocument> ById(IpListKind kind) =>
        Builders<BsonDocument>.Filter.Eq("_id", kind.ToString());

    /// <summary>
    /// The document a list is stored as.
    /// </summary>
    internal static BsonDocument ToDocument(StoredIpList list) => new()
    {
        ["_id"] = list.Kind.ToString(),
        [VersionElement] = list.Version,
        [Sha256Element] = list.Sha256,
        [ContentElement] = new BsonBinaryData(list.Content),
        [CountElement] = list.Count,
        [DownloadedAtElement] = Date(list.DownloadedAt),
        [CheckedAtElement] = Date(list.CheckedAt),
        [LastErrorElement] = list.LastError,
    };

    /// <summary>
    /// The list a document holds, or <see langword="null"/> when its kind is not one this knows.
    /// </summary>
    internal static StoredIpList? FromDocument(BsonDocument document, bool withContent)
    {
        // AsString throws if _id is not a string; text that does not parse as an IpListKind gives
        // null.
        if (!Enum.TryParse(document["_id"].AsString, out IpListKind kind))
        {
            return null;
        }

        // Without content the bytes are an empty array, so StatesAsync results must not be used as
        // list data; missing or non-binary content also reads as empty.
        return new StoredIpList
        {
            Kind = kind,
            Version = document.GetValue(VersionElement, "").AsString,
            Sha256 = document.GetValue(Sha256Element, "").AsString,
            Content = withContent
                ? (document.GetValue(ContentElement, BsonNull.Value) as BsonBinaryData)?.Bytes ?? []
                : [],
            Count = document.GetValue(CountElement, 0).ToInt32(),
            DownloadedAt = Date(document.GetValue(DownloadedAtElement, BsonNull.Value)),
            CheckedAt = Date(document.GetValue(CheckedAtElement, BsonNull.Value)),
            LastError = document.GetValue(LastErrorElement, "").AsString,
        };
    }

    private static BsonValue Date(DateTime? value) =>
        value is null ? BsonNull.Value : new BsonDateTime(DateTime.SpecifyKind(value.Value, DateTimeKind.Utc));

    /// <summary>
    /// Only BsonNull, including the default used for a missing element, maps to null; any other
    /// value is converted as a date.
    /// </summary>
    private static DateTime? Date(BsonValue value) =>
        value.IsBsonNull ? null : value.ToUniversalTime();
}
