/*
 * Keeps named PostgreSQL data sources in a concurrent dictionary and hands out data sources and
 * connections by key. A null key falls back to the default name chosen at construction. Plain
 * lookups and removals go through the IDictionary view of the field. Atomic operations such as
 * TryAdd, GetOrAdd and AddOrUpdate cast the field back to its concurrent type, so these operations
 * can run from several threads without outside locking.
 */
using Npgsql;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace Microsoft.Extensions.DependencyInjection
{
    public sealed class DataSourceRegistry : IDataSourceRegistry, IEnumerable<KeyValuePair<string, NpgsqlDataSource>>
    {
        /// <summary>
        /// Declared as IDictionary but always created as a ConcurrentDictionary; the atomic members
        /// below rely on that concrete type.
        /// </summary>
        private readonly IDictionary<string, NpgsqlDataSource> _registry = new ConcurrentDictionary<string, NpgsqlDataSource>();

        /// <summary>
        /// Set once in the constructor and never changed, so the default can't be moved to another
        /// key later.
        /// </summary>
        public string DefaultDataSourceName { get; }
        public NpgsqlDataSource DefaultDataSource => GetDefault();

        public DataSourceRegistry(string defaultDataSource = default)
        {
            DefaultDataSourceName = defaultDataSource;
        }

        public int Count
        {
            get
            {
                return _registry.Count;
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a missing key and ArgumentNullException for a null key;
        /// TryGet is the non-throwing form.
        /// </summary>
        public NpgsqlDataSource this[string key]
        {
            get
            {
                return _registry[key];
            }
            private set { _registry[key] = value; }
        }

        /// <summary>
        /// The field initializer always makes the field concurrent, so this cast succeeds for every
        /// instance built by the shown constructor.
        /// </summary>
        private ConcurrentDictionary<string, NpgsqlDataSource> GetRegistryOrThrowIfNotConcurrentType()
        {
            if (_registry is ConcurrentDictionary<string, NpgsqlDataSource> registry)
                return registry;
            throw new InvalidOperationException("This DataSourceRegistry is not configured for concurrent operations. This exception should never be thrown in production code as the only public constructors create DataSourceRegistry instances of the correct form.");
        }

        /// <summary>
        /// Unlike TryAdd, a duplicate key throws ArgumentException here instead of returning false.
        /// </summary>
        public void Add(string key, NpgsqlDataSource registryItem)
        {
            _registry.Add(key, registryItem);
        }
        public bool TryAdd(string key, NpgsqlDataSource registryItem)
        {
            return GetRegistryOrThrowIfNotConcurrentType().TryAdd(key, registryItem);
        }

        /// <summary>
        /// With no default name set, the null key makes the dictionary throw ArgumentNullException
        /// rather than return nothing.
        /// </summary>
        public NpgsqlDataSource GetDefault()
        {
            return _registry[DefaultDataSourceName];
        }
        public NpgsqlDataSource Get(string key)
        {
            return _registry[key];
        }
        /// <summary>
        /// A null key falls back to the default name, and then to an empty-string key, so a null
        /// never reaches the dictionary; for example, TryGet(null, out x) on a registry whose
        /// default is "main" looks up "main".
        /// </summary>
        public bool TryGet(string key, out NpgsqlDataSource registryItem)
        {
            var containsKey = _registry.TryGetValue(key ?? DefaultDataSourceName ?? "", out var value);
            registryItem = containsKey ? value : default;
            return containsKey;
        }

        /// <summary>
        /// Returns a new, unopened connection, or null when no source matches the key; the caller
        /// owns and must dispose it.
        /// </summary>
        public NpgsqlConnection? GetConnection(string key = default!)
        {
            _registry.TryGetValue(key ?? DefaultDataSourceName ?? "", out var source);
            return source?.CreateConnection();
        }
        /// <summary>
        /// Unlike GetConnection, the returned connection is already open, and the method still
        /// returns null for an unknown key.
        /// </summary>
        public async Task<NpgsqlConnection?> OpenConnectionAsync(string key = default!)
        {
            _registry.TryGetValue(key ?? DefaultDataSourceName ?? "", out var source);
            return source == default ? default : await source.OpenConnectionAsync();
        }

        /// <summary>
        /// Passes a null key, so the default data source is used.
        /// </summary>
        public bool TryGetConnection(out NpgsqlConnection value)
        {
            return TryGetConnection(default!, out value);
        }
        /// <summary>
        /// The out value is null whenever the method returns false.
        /// </summary>
        public bool TryGetConnection(string key, out NpgsqlConnection value)
        {
            var containsKey = _registry.TryGetValue(key ?? DefaultDataSourceName ?? "", out var source);
            value = containsKey ? source.CreateConnection() : default;
            return containsKey;
        }

        public void Clear()
        {
            _registry.Clear();
        }

        public bool ContainsKey(string key)
        {
            return _registry.ContainsKey(key);
        }

        public bool Remove(string key)
        {
            // Through IDictionary this removes atomically and returns false for a missing key
            // instead of throwing.
            return _registry.Remove(key);
        }

        /// <summary>
        /// On failure the out value is reset to null, whatever the dictionary left in it.
        /// </summary>
        public bool TryRemove(string key, out NpgsqlDataSource registryItem)
        {
            var success = GetRegistryOrThrowIfNotConcurrentType().TryRemove(key, out var item);
            registryItem = success ? item : default;
            return success;
        }

        /// <summary>
        /// Replaces the entry only if it still holds comparisonRegistryItem, which lets a caller
        /// swap a source without overwriting a concurrent change.
        /// </summary>
        public bool TryUpdate(string key, NpgsqlDataSource newRegistryItem, NpgsqlDataSource comparisonRegistryItem)
        {
            return GetRegistryOrThrowIfNotConcurrentType().TryUpdate(key, newRegistryItem, comparisonRegistryItem);
        }

        /// <summary>
        /// Under contention the factory can run more than once for the same key, but only one
        /// result is stored and returned to every caller.
        /// </summary>
        public NpgsqlDataSource GetOrAdd(string key, Func<string, NpgsqlDataSource> registryItemFactory)
        {
            return GetRegistryOrThrowIfNotConcurrentType().GetOrAdd(key, k => registryItemFactory(k));
        }
        public NpgsqlDataSource GetOrAdd(string key, NpgsqlDataSource registryItem)
        {
            return GetRegistryOrThrowIfNotConcurrentType().GetOrAdd(key, registryItem);
        }
        public NpgsqlDataSource AddOrUpdate(string key, Func<string, NpgsqlDataSource> addRegistryItemFactory, Func<string, NpgsqlDataSource, NpgsqlDataSource> updateRegistryItemFactory)
        {
            return GetRegistryOrThrowIfNotConcurrentType().AddOrUpdate(key, k => addRegistryItemFactory(k), (k, e) => updateRegistryItemFactory(k, e));
        }
        public NpgsqlDataSource AddOrUpdate(string key, NpgsqlDataSource addRegistryItem, Func<string, NpgsqlDataSource, NpgsqlDataSource> updateRegistryItemFactory)
        {
            return GetRegistryOrThrowIfNotConcurrentType().AddOrUpdate(key, addRegistryItem, (k, e) => updateRegistryItemFactory(k, e));
        }

        /// <summary>
        /// Enumerating while other threads add or remove entries does not throw, but the items seen
        /// are not a fixed snapshot.
        /// </summary>
        public IEnumerator<KeyValuePair<string, NpgsqlDataSource>> GetEnumerator()
        {
            return _registry.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Exposes the registry's members so it can be resolved as a service without depending on the
    /// concrete class.
    /// </summary>
    public interface IDataSourceRegistry
    {
        string DefaultDataSourceName { get; }
        NpgsqlDataSource DefaultDataSource { get; }

        NpgsqlDataSource this[string key] { get; }
        int Count { get; }

        void Add(string key, NpgsqlDataSource registryItem);
        NpgsqlDataSource AddOrUpdate(string key, NpgsqlDataSource addRegistryItem, Func<string, NpgsqlDataSource, NpgsqlDataSource> updateRegistryItemFactory);
        NpgsqlDataSource AddOrUpdate(string key, Func<string, NpgsqlDataSource> addRegistryItemFactory, Func<string, NpgsqlDataSource, NpgsqlDataSource> updateRegistryItemFactory);
        void Clear();
        bool ContainsKey(string key);
        NpgsqlDataSource Get(string key);
        NpgsqlDataSource GetDefault();
        IEnumerator<KeyValuePair<string, NpgsqlDataSource>> GetEnumerator();
        NpgsqlDataSource GetOrAdd(string key, NpgsqlDataSource registryItem);
        NpgsqlDataSource GetOrAdd(string key, Func<string, NpgsqlDataSource> registryItemFactory);
        bool Remove(string key);
        bool TryAdd(string key, NpgsqlDataSource registryItem);
        bool TryGet(string key, out NpgsqlDataSource registryItem);
        bool TryRemove(string key, out NpgsqlDataSource registryItem);
        bool TryUpdate(string key, NpgsqlDataSource newRegistryItem, NpgsqlDataSource comparisonRegistryItem);
        NpgsqlConnection? GetConnection(string key = default);
        Task<NpgsqlConnection?> OpenConnectionAsync(string key = default);
        bool TryGetConnection(string key, out NpgsqlConnection value);
        bool TryGetConnection(out NpgsqlConnection value);
    }
}
