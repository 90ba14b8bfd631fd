/*
 * Converts policy IP entries to a BSON array of documents and back. Its readers for text, flags
 * and dates fall back to empty, false or null rather than throwing when an element is missing or
 * of another type.
 */
using Misadex.IpAccess.Policy;
using MongoDB.Bson;

namespace Misadex.IpAccess.MongoDb;

/// <summary>
/// Turns the entries of the policy into documents and back.
/// </summary>
internal static class EntryDocuments
{
    internal const string IpElement = "Ip";
    internal const string DescriptionElement = "Description";
    internal const string CreatedByElement = "CreatedBy";
    internal const string CreatedElement = "Created";

    /// <summary>
    /// SpecifyKind relabels Created as UTC without shifting it, so the clock value is stored
    /// exactly as held.
    /// </summary>
    internal static BsonArray ToArray(IEnumerable<IpEntry> entries) => new(entries.Select(e => new BsonDocument
    {
        [IpElement] = e.Ip,
        [DescriptionElement] = e.Description,
        [CreatedByElement] = e.CreatedBy,
        [CreatedElement] = new BsonDateTime(DateTime.SpecifyKind(e.Created, DateTimeKind.Utc)),
    }));

    internal static List<IpEntry> FromArray(BsonValue value) =>
        [.. Array(value)
            .OfType<BsonDocument>()
            .Select(d => new IpEntry
            {
                Ip = Text(d, IpElement),
                Description = Text(d, DescriptionElement),
                CreatedBy = Text(d, CreatedByElement),
                Created = d.GetValue(CreatedElement, BsonNull.Value) switch
                {
                    BsonDateTime created => created.ToUniversalTime(),
                    _ => default,
                },
            })
            .Where(e => e.Ip.Length > 0)];

    internal static BsonArray Array(BsonValue value) =>
        value as BsonArray ?? [];

    internal static string Text(BsonDocument document, string name) =>
        document.GetValue(name, BsonNull.Value) is BsonString s ? s.Value : "";

    /// <summary>
    /// True only for a stored boolean true; the string "true" or the number 1 read as false.
    /// </summary>
    internal static bool Flag(BsonDocument document, string name) =>
        document.GetValue(name, BsonNull.Value) is BsonBoolean b && b.Value;

    internal static BsonValue Date(DateTime? value) =>
        value is null ? BsonNull.Value : new BsonDateTime(DateTime.SpecifyKind(value.Value, DateTimeKind.Utc));

    internal static DateTime? Date(BsonValue value) =>
        value is BsonDateTime d ? d.ToUniversalTime() : null;
}
