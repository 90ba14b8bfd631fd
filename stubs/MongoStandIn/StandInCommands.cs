// A stand-in for a MongoDB server, not a MongoDB server: the commands that the stores and the driver's
// connection housekeeping send, run on documents held in memory. Anything else is answered with an error.
using MongoDB.Bson;

namespace MongoStandIn;

internal sealed class StandInCommands
{
    private readonly object _gate = new();
    private readonly Dictionary<string, List<BsonDocument>> _collections = [];

    /// <summary>
    /// The TTL index of a collection: the date field and how long after it a document expires.
    /// </summary>
    private readonly Dictionary<string, (string Field, double Seconds)> _expiry = [];

    public BsonDocument Execute(string db, BsonDocument command)
    {
        var name = command.GetElement(0).Name;
        try
        {
            lock (_gate)
            {
                return name switch
                {
                    "hello" or "isMaster" or "ismaster" => Hello(),
                    "ping" or "endSessions" => Ok(),
                    "find" => Find(db, command),
                    "insert" => Insert(db, command),
                    "update" => Update(db, command),
                    "delete" => Delete(db, command),
                    "createIndexes" => CreateIndexes(db, command),
                    _ => throw new NotSupportedException($"no such command: '{name}'"),
                };
            }
        }
        catch (Exception e)
        {
            return new BsonDocument { ["ok"] = 0.0, ["errmsg"] = e.Message, ["code"] = 59 };
        }
    }

    private static BsonDocument Ok() => new() { ["ok"] = 1.0 };

    /// <summary>
    /// A standalone server; without topologyVersion the driver polls instead of streaming.
    /// </summary>
    private static BsonDocument Hello() => new()
    {
        ["helloOk"] = true,
        ["isWritablePrimary"] = true,
        ["ismaster"] = true,
        ["maxBsonObjectSize"] = 16 * 1024 * 1024,
        ["maxMessageSizeBytes"] = 48000000,
        ["maxWriteBatchSize"] = 100000,
        ["localTime"] = DateTime.UtcNow,
        ["logicalSessionTimeoutMinutes"] = 30,
        ["minWireVersion"] = 0,
        ["maxWireVersion"] = 21,
        ["ok"] = 1.0,
    };

    private BsonDocument Find(string db, BsonDocument command)
    {
        var name = command["find"].AsString;
        var found = Collection(db, name).Where(Matching(command.GetValue("filter", new BsonDocument())));
        if (command.GetValue("sort", BsonNull.Value) is BsonDocument sort)
        {
            found = found.Order(Comparer<BsonDocument>.Create((a, b) => sort
                .Select(k => k.Value.ToInt32() * Value(a, k.Name).CompareTo(Value(b, k.Name)))
                .FirstOrDefault(c => c != 0)));
        }

        var limit = Math.Abs(command.GetValue("limit", 0).ToInt64());
        if (limit > 0)
        {
            found = found.Take((int)limit);
        }

        // Only exclusion projections are served; a MongoDB server also accepts inclusion
        // projections, which throw here.
        var excluded = command.GetValue("projection", new BsonDocument()).AsBsonDocument;
        if (excluded.Any(p => p.Value.ToBoolean()))
        {
            throw new NotSupportedException("only exclusion projections are served");
        }

        var batch = new BsonArray(found.Select(d =>
        {
            var copy = d.DeepClone().AsBsonDocument;
            foreach (var field in excluded.Names)
            {
                copy.Remove(field);
            }

            return copy;
        }));
        return new BsonDocument
        {
            ["cursor"] = new BsonDocument { ["firstBatch"] = batch, ["id"] = 0L, ["ns"] = $"{db}.{name}" },
            ["ok"] = 1.0,
        };
    }

    private BsonDocument Insert(string db, BsonDocument command)
    {
        var documents = command["documents"].AsBsonArray;
        Collection(db, command["insert"].AsString).AddRange(documents.Select(d => d.AsBsonDocument));
        return new BsonDocument { ["n"] = documents.Count, ["ok"] = 1.0 };
    }

    /// <summary>
    /// Whole-document replacement or $inc and $addToSet; an upsert creates the document from the
    /// filter's _id.
    /// </summary>
    private BsonDocument Update(string db, BsonDocument command)
    {
        var collection = Collection(db, command["update"].AsString);
        var (n, upserted) = (0, new BsonArray());
        foreach (var (update, index) in command["updates"].AsBsonArray.Select((u, i) => (u.AsBsonDocument, i)))
        {
            var filter = update["q"].AsBsonDocument;
            var change = update["u"].AsBsonDocument;
            var matched = collection.Where(Matching(filter)).ToList();
            if (!update.GetValue("multi", false).ToBoolean())
            {
                matched = [.. matched.Take(1)];
            }

            if (matched.Count == 0 && update.GetValue("upsert", false).ToBoolean())
            {
                // The new document takes only the filter's _id; MongoDB also copies the filter's
                // other equality fields into an upserted document.
                var created = new BsonDocument("_id", filter.GetValue("_id", ObjectId.GenerateNewId()));
                collection.Add(Apply(created, change));
                upserted.Add(new BsonDocument { ["index"] = index, ["_id"] = created["_id"] });
            }

            foreach (var document in matched)
            {
                collection[collection.IndexOf(document)] = Apply(document, change);
            }

            n += matched.Count;
        }

        var answer = new BsonDocument { ["n"] = n + upserted.Count, ["nModified"] = n, ["ok"] = 1.0 };
        return upserted.Count > 0 ? answer.Add("upserted", upserted) : answer;
    }

    private static BsonDocument Apply(BsonDocument document, BsonDocument change)
    {
        if (!change.Names.Any(n => n.StartsWith('$')))
        {
            // A replacement keeps the stored _id and drops any _id in the change, whereas MongoDB
            // rejects a replacement that alters _id.
            return new BsonDocument("_id", document["_id"]).AddRange(change.Where(e => e.Name != "_id"));
        }

        foreach (var (op, fields) in change.Select(e => (e.Name, e.Value.AsBsonDocument)))
        {
            foreach (var field in fields)
            {
                var current = Value(document, field.Name);
                document[field.Name] = op switch
                {
                    "$inc" when current.IsBsonNull => field.Value,
                    "$inc" when current.IsDouble || field.Value.IsDouble => current.ToDouble() + field.Value.ToDouble(),
                    "$inc" when current.IsInt32 && field.Value.IsInt32 => current.AsInt32 + field.Value.AsInt32,
                    "$inc" => current.ToInt64() + field.Value.ToInt64(),
                    "$addToSet" => AddToSet(current as BsonArray ?? [], field.Value),
                    _ => throw new NotSupportedException($"unknown update operator {op}"),
                };
            }
        }

        return document;
    }

    private static BsonArray AddToSet(BsonArray set, BsonValue added)
    {
        var values = added is BsonDocument { ElementCount: 1 } each && each.Names.First() == "$each"
            ? each["$each"].AsBsonArray
            : [added];
        set.AddRange(values.Distinct().Where(v => !set.Contains(v)));
        return set;
    }

    private BsonDocument Delete(string db, BsonDocument command)
    {
        var collection = Collection(db, command["delete"].AsString);
        var n = 0;
        foreach (var delete in command["deletes"].AsBsonArray.Select(d => d.AsBsonDocument))
        {
            var matched = collection.Where(Matching(delete["q"].AsBsonDocument)).ToList();
            foreach (var document in delete["limit"].ToInt32() == 1 ? matched.Take(1) : matched)
            {
                collection.Remove(document);
                n++;
            }
        }

        return new BsonDocument { ["n"] = n, ["ok"] = 1.0 };
    }

    /// <summary>
    /// Keeps the expiry of a TTL index; other indexes change nothing that the stand-in answers.
    /// </summary>
    private BsonDocument CreateIndexes(string db, BsonDocument command)
    {
        var name = command["createIndexes"].AsString;
        foreach (var index in command["indexes"].AsBsonArray.Select(i => i.AsBsonDocument))
        {
            if (index.TryGetValue("expireAfterSeconds", out var seconds))
            {
                _expiry[$"{db}.{name}"] = (index["key"].AsBsonDocument.GetElement(0).Name, seconds.ToDouble());
            }
        }

        Collection(db, name);
        return Ok();
    }

    /// <summary>
    /// The documents of a collection, less those that its TTL index has made expire, as a server's TTL
    /// monitor removes them.
    /// </summary>
    private List<BsonDocument> Collection(string db, string name)
    {
        var ns = $"{db}.{name}";
        var documents = _collections.TryGetValue(ns, out var found) ? found : _collections[ns] = [];
        if (_expiry.TryGetValue(ns, out var ttl))
        {
            var cutoff = DateTime.UtcNow.AddSeconds(-ttl.Seconds);
            // Expired documents are removed at each access to the collection, so expiry takes
            // effect the moment it is due, not when MongoDB's periodic background TTL monitor next
            // runs.
            documents.RemoveAll(d => Value(d, ttl.Field) is BsonDateTime at && at.ToUniversalTime() < cutoff);
        }

        return documents;
    }

    /// <summary>
    /// Field names are looked up at the top level only, so a dotted path never reaches a nested
    /// field. Equality compares whole values, so an array field does not match one of its elements
    /// as it would in MongoDB.
    /// </summary>
    private static Func<BsonDocument, bool> Matching(BsonValue filter) =>
        document => filter.AsBsonDocument.All(e => e.Name switch
        {
            "$and" => e.Value.AsBsonArray.All(f => Matching(f)(document)),
            "$or" => e.Value.AsBsonArray.Any(f => Matching(f)(document)),
            _ when e.Name.StartsWith('$') => throw new NotSupportedException($"unknown operator {e.Name}"),
            _ => e.Value switch
            {
                BsonRegularExpression pattern => Value(document, e.Name) is BsonString s && pattern.ToRegex().IsMatch(s.Value),
                BsonDocument { ElementCount: > 0 } d when d.Names.First().StartsWith('$') =>
                    throw new NotSupportedException($"unknown operator {d.Names.First()}"),
                var wanted => Value(document, e.Name).Equals(wanted),
            },
        });

    private static BsonValue Value(BsonDocument document, string field) => document.GetValue(field, BsonNull.Value);
}
