// Stand-in for the host program's shared (Redis) cache (namespace Asi.Shared.Caching).
using System;
using System.Configuration;
using Asi.Core.Multitenant;
using Asi.Core.Performance;
using StackExchange.Redis;

namespace Asi.Shared.Caching
{
    /// <summary>The tenant's shared cache: the stand-in host stores nothing in it, so a flush has nothing to drop.</summary>
    public class RedisCacheProvider
    {
        public RedisCacheProvider(ITenant tenant) { }
        public void Flush(CacheProviderOptions options) { }
    }

    /// <summary>The host's connection to its Redis server, named by the setting "Asi.Shared.Caching.RedisConnection".</summary>
    public static class RedisConnection
    {
        private static readonly Lazy<ConnectionMultiplexer> Connection =
            new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(ConfigurationManager.AppSettings["Asi.Shared.Caching.RedisConnection"]));

        public static IDatabase Database => Connection.Value.GetDatabase();
        public static IServer Server => Connection.Value.GetServer(Connection.Value.GetEndPoints()[0]);
    }
}
