// The package's example: an application's DI setup, then each job once.
// Usage: dotnet run --project example [connection string], by default the stand-in on this machine.
using Microsoft.Extensions.DependencyInjection;
using Misadex.IpAccess;
using Misadex.IpAccess.MongoDb;
using Misadex.IpAccess.Policy;
using MongoDB.Driver;

// The first argument is the connection string when one is given; otherwise a server on the default
// port of this machine is used.
var client = new MongoClient(args.Length > 0 ? args[0] : "mongodb://127.0.0.1:27017");
// AddIpAccessMongoDb registers the stores over one database, and each store below is resolved from
// the provider by its interface.
var provider = new ServiceCollection()
    .AddIpAccessMongoDb(client.GetDatabase("ipaccess-example"))
    .BuildServiceProvider();
var lists = provider.GetRequiredService<IIpListStore>();
var log = provider.GetRequiredService<IAccessLogStore>();
var policies = provider.GetRequiredService<IIpAccessPolicyStore>();
var people = provider.GetRequiredService<IPersonAddressStore>();
var now = DateTime.UtcNow;
var none = CancellationToken.None;
// Prints the concrete type behind each interface, which shows the implementation the setup chose.
Console.WriteLine("1. stores: " + string.Join(", ", new object[] { lists, log, policies, people }.Select(s => s.GetType().Name)));

// Saving replaces any list already kept for the kind, so running the example again still leaves
// one Countries list.
await lists.SaveAsync(new StoredIpList
{
    Kind = IpListKind.Countries, Version = "2026-12", Content = "1.0.0.0,1.0.0.255,AU\n"u8.ToArray(), Count = 1, DownloadedAt = now,
}, none);
var found = await lists.FindAsync(IpListKind.Countries, none);
Console.WriteLine($"2. list {found?.Kind} {found?.Version}: {found?.Content.Length} bytes, {found?.Count} range(s)");
// StatesAsync returns the lists without their content, so this prints 0 bytes, while step 2
// printed the 21 bytes saved.
foreach (var state in await lists.StatesAsync(none))
{
    Console.WriteLine($"   state {state.Kind} {state.Version}, content left out: {state.Content.Length} bytes");
}

// Verdict is stored as the enum member's name, and nameof keeps it matching Verdict; User stays
// empty for the request with no signed-in user.
await log.AddAsync(
[
    new BlockedRequest { At = now.AddMinutes(-1), Ip = "203.0.113.7", Country = "XX", Verdict = nameof(Verdict.CountryBlocked), Path = "/" },
    new BlockedRequest { At = now, Ip = "198.51.100.9", Country = "AU", Verdict = nameof(Verdict.PathBlocked), Path = "/admin", User = "ann" },
], none);
foreach (var request in await log.LatestBlockedAsync(null, null, 5))
{
    Console.WriteLine($"3. blocked {request.At:u} {request.Ip} {request.Verdict} {request.Path} {request.User}");
}

// Counting the same day again adds to its requests and adds only the addresses not yet seen for
// that day.
await log.CountPrivateRelayAsync(now.AddDays(-1).ToString("yyyy-MM-dd"), 3, ["172.224.0.1"], none);
await log.CountPrivateRelayAsync(now.ToString("yyyy-MM-dd"), 2, ["172.224.0.2", "172.224.0.3"], none);
// On a first run this gives two days, newest first: today with 2 requests and two addresses, then
// yesterday with 3 requests; later runs add to both counts.
foreach (var day in await log.PrivateRelayDaysAsync(2))
{
    Console.WriteLine($"4. private relay {day.Day}: {day.Requests} request(s) from {string.Join(", ", day.Addresses)}");
}

IpEntry Entry(string ip) => new() { Ip = ip, Description = "office", CreatedBy = "ann", Created = now };
await policies.SaveAsync(new IpAccessPolicy
{
    GeoFencingEnabled = true, AllowedCountries = ["AU", "NZ"], AllowedAddresses = [Entry("192.0.2.1")],
    PathAddresses = { ["/admin"] = [Entry("192.0.2.2")] }, ChangedBy = "ann", ChangedAt = now,
}, none);
var policy = await policies.ReadAsync(none);
// PathAddresses ignores case, so the path saved as /admin is still found as /ADMIN after the round
// trip.
Console.WriteLine($"5. policy: geo-fencing {policy?.GeoFencingEnabled}, countries {string.Join(", ", policy?.AllowedCountries ?? [])}, " +
    $"allowed {string.Join(", ", policy?.AllowedAddresses.Select(e => e.Ip) ?? [])}, " +
    $"/ADMIN {string.Join(", ", policy?.PathAddresses["/ADMIN"].Select(e => e.Ip) ?? [])}, by {policy?.ChangedBy} at {policy?.ChangedAt:u}");

await people.SaveAsync(new PersonAddresses
{
    Person = "ann", Name = "Ann", OnlyFromTheseAddresses = true, Entries = [Entry("192.0.2.3")], ChangedBy = "admin", ChangedAt = now,
}, none);
// ReadAsync returns the record saved just above; it returns null for a person who has no record.
var ann = await people.ReadAsync("ann", none);
Console.WriteLine($"6. person {ann?.Person} ({ann?.Name}): only from {string.Join(", ", ann?.Entries.Select(e => e.Ip) ?? [])}");
Console.WriteLine($"   listed: {string.Join(", ", (await people.ListAsync(none)).Select(p => p.Person))}");
// Removing a person who has no record is no error, so the example can run again; after this
// ReadAsync gives null and the line prints none.
await people.RemoveAsync("ann", none);
Console.WriteLine($"   after remove: {(await people.ReadAsync("ann", none))?.Person ?? "none"}");
