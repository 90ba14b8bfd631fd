/*
 * Tests each store through AddIpAccessMongoDb, as an application would reach it, against a
 * StandInServer started once in this process on a free port and shared by every test. xUnit makes
 * a new class instance for each test, and each instance gets a database named by a fresh GUID, so
 * no test sees another's documents. Store<T> builds a new service provider on each call,
 * optionally changing the options, and resolves one store from it. Documents reads a collection
 * directly, without the stores, to check what was written and under which collection name.
 */
using Microsoft.Extensions.DependencyInjection;
using Misadex.IpAccess.Policy;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoStandIn;
using Xunit;

namespace Misadex.IpAccess.MongoDb.Tests;

/// <summary>
/// Each job through AddIpAccessMongoDb, as an application reaches it, against the stand-in started in
/// this process; each test has a database of its own.
/// </summary>
public sealed class StoreTests
{
    private static readonly MongoClient Client = Start();
    /// <summary>
    /// Midnight UTC of today: BSON dates keep only milliseconds, so a time with finer ticks would
    /// read back different and fail the strict Assert.Equivalent checks.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow.Date;
    private static readonly CancellationToken None = CancellationToken.None;

    private readonly IMongoDatabase _database = Client.GetDatabase(Guid.NewGuid().ToString("N"));

    private static MongoClient Start()
    {
        // Port 0 lets the system pick a free port, which Port reads back after Start.
        var server = new StandInServer(0);
        server.Start();
        return new MongoClient($"mongodb://127.0.0.1:{server.Port}");
    }

    private T Store<T>(Action<IpAccessMongoDbOptions>? configure = null) where T : notnull =>
        new ServiceCollection().AddIpAccessMongoDb(_database, configure).BuildServiceProvider().GetRequiredService<T>();

    private List<BsonDocument> Documents(string collection) =>
        _database.GetCollection<BsonDocument>(collection).Find(FilterDefinition<BsonDocument>.Empty).ToList();

    private static IpEntry Entry(string ip) => new() { Ip = ip, Description = "office", CreatedBy = "ann", Created = Now };

    [Fact]
    public async Task Setup_shares_one_options_object_and_refuses_nulls()
    {
        // This is the factory overload, with a configure action that renames two collections; both
        // stores then write to the renamed collections.
        var provider = new ServiceCollection()
            .AddIpAccessMongoDb(_ => _database, o => (o.ListsCollection, o.PolicyCollection) = ("lists2", "policy2"))
            .BuildServiceProvider();
        await provider.GetRequiredService<IIpListStore>().SaveAsync(new StoredIpList { Kind = IpListKind.Countries }, None);
        await provider.GetRequiredService<IIpAccessPolicyStore>().SaveAsync(new IpAccessPolicy(), None);

        Assert.Single(Documents("lists2"));
        Assert.Single(Documents("policy2"));
        // Once the lists collection is renamed, nothing lands in the default one.
        Assert.Empty(Documents("ipAccessLists"));
        Assert.Throws<ArgumentNullException>(() => new ServiceCollection().AddIpAccessMongoDb((IMongoDatabase)null!));
        Assert.Throws<ArgumentNullException>(() => new ServiceCollection().AddIpAccessMongoDb((Func<IServiceProvider, IMongoDatabase>)null!));
        Assert.Throws<ArgumentNullException>(() => ((IServiceCollection)null!).AddIpAccessMongoDb(_database));
    }

    [Fact]
    public async Task Lists_are_kept_whole_by_kind()
    {
        var store = Store<IIpListStore>();
        Assert.Null(await store.FindAsync(IpListKind.Countries, None));
        var countries = new StoredIpList
        {
            Kind = IpListKind.Countries, Version = "1", Sha256 = "ab", Content = [1, 2, 3], Count = 2,
            DownloadedAt = Now, CheckedAt = Now.AddHours(1), LastError = "late",
        };
        await store.SaveAsync(countries, None);
        await store.SaveAsync(new StoredIpList { Kind = IpListKind.PrivateRelay, Version = "7", Content = [9] }, None);
        // With strict: true, a member present on only one side also fails the check, so every
        // field must survive the round trip, Sha256 and LastError included.
        Assert.Equivalent(countries, await store.FindAsync(IpListKind.Countries, None), strict: true);

        countries.Version = "2";
        await store.SaveAsync(countries, None);
        // A raw document whose _id names no IpListKind is put in the collection; StatesAsync must
        // still return only the two kinds, and version 2 shows the second save replaced the first.
        await _database.GetCollection<BsonDocument>("ipAccessLists").InsertOneAsync(new BsonDocument("_id", "Retired"));
        var states = await store.StatesAsync(None);

        Assert.Equal(["2", "7"], states.OrderBy(s => s.Kind).Select(s => s.Version));
        Assert.All(states, s => Assert.Empty(s.Content));
    }

    [Fact]
    public async Task A_list_over_15_MiB_throws_and_the_stored_copy_stays()
    {
        var store = Store<IIpListStore>();
        // Exactly 15 MiB (15 * 1048576 = 15728640 bytes) is accepted; one byte more throws, and
        // FindAsync then shows the earlier copy is still there.
        await store.SaveAsync(new StoredIpList { Kind = IpListKind.Countries, Content = new byte[15 * 1048576] }, None);

        await Assert.ThrowsAsync<IpListException>(() =>
            store.SaveAsync(new StoredIpList { Kind = IpListKind.Countries, Content = new byte[15 * 1048576 + 1] }, None));
        Assert.Equal(15 * 1048576, (await store.FindAsync(IpListKind.Countries, None))!.Content.Length);
    }

    [Fact]
    public async Task Blocked_requests_come_back_newest_first_and_expire_after_KeepFor()
    {
        var store = Store<IAccessLogStore>();
        // An empty batch writes nothing at all, so the collection stays empty.
        await store.AddAsync([], None);
        Assert.Empty(Documents("ipAccessBlockedRequests"));

        // At is a day older than AccessLog.KeepFor, so it has already expired and is missing from
        // the three results.
        var old = new BlockedRequest { At = Now.AddDays(-1) - AccessLog.KeepFor, Ip = "old" };
        var requests = Enumerable.Range(1, 3).Select(i => new BlockedRequest
        {
            At = Now.AddMinutes(i), Ip = $"10.0.0.{i}", Country = "AU", Verdict = nameof(Verdict.CountryBlocked), Path = "/", User = "u",
        }).ToList();
        await store.AddAsync([old, .. requests], None);

        Assert.Equal(["10.0.0.3", "10.0.0.2", "10.0.0.1"], (await store.LatestBlockedAsync(null, null, 10)).Select(r => r.Ip));
        Assert.Equivalent(requests[2], (await store.LatestBlockedAsync(null, null, 1)).Single(), strict: true);
    }

    [Fact]
    public async Task Latest_blocked_filters_by_verdict_and_a_literal_search_ignoring_case()
    {
        var store = Store<IAccessLogStore>();
        await store.AddAsync(
        [
            new BlockedRequest { At = Now, Ip = "10.0.0.1", Verdict = nameof(Verdict.CountryBlocked) },
            new BlockedRequest { At = Now, Ip = "10x0.0.2", Verdict = nameof(Verdict.PathBlocked) },
            new BlockedRequest { At = Now, Ip = "192.0.2.3", Verdict = nameof(Verdict.PersonBlocked), User = "Ann" },
        ], None);

        // The results are sorted here because all three requests share the same At, so the order
        // the store returns them in is not fixed.
        async Task<string[]> Ips(Verdict? verdict, string? search) =>
            [.. (await store.LatestBlockedAsync(verdict, search, 10)).Select(r => r.Ip).Order()];
        Assert.Equal(["10x0.0.2"], await Ips(Verdict.PathBlocked, null));
        Assert.Equal(["10.0.0.1"], await Ips(null, " 10.0 "));
        // "aNN" finds the User "Ann", so case is ignored.
        Assert.Equal(["192.0.2.3"], await Ips(null, "aNN"));
        // Combined with CountryBlocked it finds nothing, because the only request from Ann is
        // PersonBlocked.
        Assert.Empty(await Ips(Verdict.CountryBlocked, "ann"));
    }

    [Fact]
    public async Task Private_relay_days_add_up_with_each_address_once_newest_first()
    {
        var store = Store<IAccessLogStore>();
        await store.CountPrivateRelayAsync("2026-11-30", 2, ["a", "b"], None);
        await store.CountPrivateRelayAsync("2026-11-30", 3, ["b", "c"], None);
        await store.CountPrivateRelayAsync("2026-12-01", 1, ["a"], None);
        await store.CountPrivateRelayAsync("2026-11-29", 1, ["d"], None);

        // Four calls over three days: 2026-11-30 adds up to 2 + 3 = 5 requests, with b kept once,
        // giving a, b, c; asking for two days leaves out 2026-11-29, the oldest.
        var days = await store.PrivateRelayDaysAsync(2);

        Assert.Equal(["2026-12-01", "2026-11-30"], days.Select(d => d.Day));
        Assert.Equal(5, days[1].Requests);
        Assert.Equal(["a", "b", "c"], days[1].Addresses);
    }

    [Fact]
    public async Task The_policy_reads_back_whole_with_paths_ignoring_case()
    {
        var store = Store<IIpAccessPolicyStore>();
        Assert.Null(await store.ReadAsync(None));
        var policy = new IpAccessPolicy
        {
            GeoFencingEnabled = true, AllowedCountries = ["AU"], AllowedAddresses = [Entry("192.0.2.1")],
            PathAddresses = { ["/Admin"] = [Entry("192.0.2.2")] }, ChangedBy = "ann", ChangedAt = Now,
        };
        await store.SaveAsync(policy, None);

        var read = await store.ReadAsync(None);
        Assert.Equivalent(policy, read, strict: true);
        // The path was saved as /Admin and is found as /ADMIN, so the dictionary read back also
        // ignores case.
        Assert.Equal("192.0.2.2", read!.PathAddresses["/ADMIN"].Single().Ip);
    }

    [Fact]
    public async Task People_are_saved_read_listed_and_removed()
    {
        var store = Store<IPersonAddressStore>();
        var ann = new PersonAddresses
        {
            Person = "ann", Name = "Ann", OnlyFromTheseAddresses = true, Entries = [Entry("192.0.2.1")], ChangedBy = "admin", ChangedAt = Now,
        };
        await store.SaveAsync(ann, None);
        await store.SaveAsync(new PersonAddresses { Person = "bob" }, None);

        Assert.Equivalent(ann, await store.ReadAsync("ann", None), strict: true);
        Assert.Null(await store.ReadAsync("carl", None));
        Assert.Equal(["ann", "bob"], (await store.ListAsync(None)).Select(p => p.Person).Order());
        await store.RemoveAsync("ann", None);
        // carl has no record, and removing him must not throw.
        await store.RemoveAsync("carl", None);
        Assert.Equal(["bob"], (await store.ListAsync(None)).Select(p => p.Person));
    }
}
