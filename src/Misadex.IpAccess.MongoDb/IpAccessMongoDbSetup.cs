using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;

namespace Misadex.IpAccess.MongoDb;

/// <summary>
/// Installs the MongoDB stores.
/// </summary>
public static class IpAccessMongoDbSetup
{
    /// <summary>
    /// Adds the MongoDB stores as the singletons.
    /// </summary>
    /// <remarks>
    /// The database is given as a factory, so the application decides how it connects,
    /// and the options, so it can change the collection names.
    /// </remarks>
    public static IServiceCollection AddIpAccessMongoDb(this IServiceCollection services,
        Func<IServiceProvider, IMongoDatabase> database,
        Action<IpAccessMongoDbOptions>? configure = null)
    {
        // Both arguments are checked here, before anything is registered, so a null fails at setup
        // rather than when a store is first resolved.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(database);

        // One options object is built and configured once, then shared by every store, so all four
        // see the same collection names.
        var options = new IpAccessMongoDbOptions();
        configure?.Invoke(options);

        // Each store calls the factory itself, so the factory is asked once per store that is
        // resolved, not once overall.
        services.AddSingleton<IIpListStore>(sp => new MongoDbIpListStore(database(sp), options));
        services.AddSingleton<IAccessLogStore>(sp => new MongoDbAccessLogStore(database(sp), options));
        services.AddSingleton<IIpAccessPolicyStore>(sp => new MongoDbIpAccessPolicyStore(database(sp), options));
        services.AddSingleton<IPersonAddressStore>(sp => new MongoDbPersonAddressStore(database(sp), options));
        return services;
    }

    /// <summary>
    /// Adds the MongoDB stores, using the database that was given.
    /// </summary>
    public static IServiceCollection AddIpAccessMongoDb(this IServiceCollection services,
        IMongoDatabase database, Action<IpAccessMongoDbOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(database);

        // The given database is wrapped in a factory that ignores the provider, so every store
        // shares that one instance.
        return services.AddIpAccessMongoDb(_ => database, configure);
    }
}
