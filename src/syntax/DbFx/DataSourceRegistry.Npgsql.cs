/*
 * Maps names to PostgreSQL data sources paired with a schema, backed by a ConcurrentDictionary so
 * that lookups and updates can run from many threads. Every member that takes an optional or null
 * key swaps in DefaultDataSourceName, so the default entry must be registered before keyless calls
 * find anything. Get, GetDefault and the indexer throw on a missing name. GetConnection,
 * GetDataSource, GetDbSchema and the Try methods return null or false instead. The atomic TryAdd,
 * TryUpdate, GetOrAdd and AddOrUpdate methods pass straight to the concurrent dictionary's own
 * operations.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Npgsql;

namespace syntax.DbFx
{
    public sealed class DataSourceRegistry : IEnumerable<KeyValuePair<string, DataSourceRegistryItem>>, IDataSourceRegistry
    {
        /// <summary>
        /// May be null; any call that then falls back to it passes a null key to
        /// ConcurrentDictionary, which throws ArgumentNullException.
        /// </summary>
        public string DefaultDataSourceName { get; }
        /// <summary>
        /// Resolves through GetDataSource on every read, so it yields null while no entry is
        /// registered under the default name.
        /// </summary>
        public NpgsqlDataSource DefaultDataSource => GetDataSource();

        /// <summary>
        /// Typed as IDictionary but always created as a ConcurrentDictionary and never reassigned,
        /// which is what the downcast in the concurrent-only methods relies on.
        /// </summary>
        private readonly IDictionary<string, DataSourceRegistryItem> _registry
            = new ConcurrentDictionary<string, DataSourceRegistryItem>();

        public DataSourceRegistry(string defaultDataSource = null)
        {
            DefaultDataSourceName = defaultDataSource;
        }

        public int Count => _registry.Count;

        public DataSourceRegistryItem this[string key]
        {
            get => _registry[key];
            private set => _registry[key] = value;
        }

        /// <summary>
        /// Downcasts the field to reach ConcurrentDictionary's atomic operations, which IDictionary
        /// lacks; because the field is readonly and set to that type, the throw is not reached.
        /// </summary>
        private ConcurrentDictionary<string, DataSourceRegistryItem> GetRegistryOrThrowIfNotConcurrentType()
        {
            if (_registry is ConcurrentDictionary<string, DataSourceRegistryItem> concurrent)
            {
                return concurrent;
            }

            throw new InvalidOperationException(
                "This DataSourceRegistry is not configured for concurrent operations. " +
                "This exception should never be thrown in production code as the only public constructors create " +
                "DataSourceRegistry instances of the correct form.");
        }

        /// <summary>
        /// Goes through IDictionary.Add, so a duplicate key throws ArgumentException instead of
        /// returning false as TryAdd does.
        /// </summary>
        public void Add(string key, DataSourceRegistryItem registryItem)
        {
            _registry.Add(key, registryItem);
        }

        public bool TryAdd(string key, DataSourceRegistryItem registryItem)
        {
            return GetRegistryOrThrowIfNotConcurrentType().TryAdd(key, registryItem);
        }

        /// <summary>
        /// Throws KeyNotFoundException when the default name has no entry.
        /// </summary>
        public DataSourceRegistryItem GetDefault()
        {
            return _registry[DefaultDataSourceName];
        }

        /// <summary>
        /// For example, Get() with default "main" reads _registry["main"]; an absent key throws
        /// rather than returning null.
        /// </summary>
        public DataSourceRegistryItem Get(string key = null)
        {
            return _registry[key ?? DefaultDataSourceName];
        }

        public bool TryGet(string key, out DataSourceRegistryItem registryItem)
        {
            return _registry.TryGetValue(key ?? DefaultDataSourceName, out registryItem);
        }

        /// <summary>
        /// Returns a new, unopened connection from the entry's data source, or null when no entry
        /// exists; the caller owns the connection and disposes it.
        /// </summary>
        public NpgsqlConnection GetConnection(string key = null)
        {
            _registry.TryGetValue(key ?? DefaultDataSourceName, out var item);

            return item?.DataSource.CreateConnection();
        }

        /// <summary>
        /// Awaits the data source's own open, so a failure to connect comes out of this task as an
        /// exception, not a null result.
        /// </summary>
        public async Task<NpgsqlConnection> OpenConnectionAsync(string key = null)
        {
            _registry.TryGetValue(key ?? DefaultDataSourceName, out var item);

            return item is null
                ? null
                : await item.DataSource.OpenConnectionAsync();
        }

        public bool TryGetConnection(string key, out NpgsqlConnection connection)
        {
            // The default is swapped in here and again inside TryGetDataSource; both give the same
            // key.
            var result = TryGetDataSource(key ?? DefaultDataSourceName, out var dataSource);

            connection = result
                ? dataSource.CreateConnection()
                : null;

            return result;
        }

        public void Clear()
        {
            _registry.Clear();
        }

        public bool ContainsKey(string key)
        {
            return _registry.ContainsKey(key);
        }

        /// <summary>
        /// Uses IDictionary.Remove, so unlike TryRemove it does not return the removed item;
        /// nothing here disposes its data source.
        /// </summary>
        public bool Remove(string key)
        {
            return _registry.Remove(key);
        }

        public bool TryRemove(string key, out DataSourceRegistryItem registryItem)
        {
            return GetRegistryOrThrowIfNotConcurrentType().TryRemove(key, out registryItem);
        }

        /// <summary>
        /// Replaces the entry only if its current value equals comparisonRegistryItem;
        /// DataSourceRegistryItem does not override Equals, so this is a reference comparison
        /// against an item read earlier from the registry.
        /// </summary>
        public bool TryUpdate(string key, DataSourceRegistryItem newRegistryItem,
            DataSourceRegistryItem comparisonRegistryItem)
        {
            return GetRegistryOrThrowIfNotConcurrentType().TryUpdate(key, newRegistryItem, comparisonRegistryItem);
        }

        /// <summary>
        /// Under contention ConcurrentDictionary may call the factory more than once for the same
        /// key and keep only one result; items it discards are not disposed here.
        /// </summary>
        public DataSourceRegistryItem GetOrAdd(string key, Func<string, DataSourceRegistryItem> registryItemFactory)
        {
            return GetRegistryOrThrowIfNotConcurrentType()
                .GetOrAdd(key, k => registryItemFactory(k));
        }

        public DataSourceRegistryItem GetOrAdd(string key, DataSourceRegistryItem registryItem)
        {
            return GetRegistryOrThrowIfNotConcurrentType().GetOrAdd(key, registryItem);
        }

        /// <summary>
        /// Either delegate may likewise run more than once while another writer races on the same
        /// key.
        /// </summary>
        public DataSourceRegistryItem AddOrUpdate(string key, Func<string, 
            DataSourceRegistryItem> addRegistryItemFactory, Func<string, DataSourceRegistryItem, 
                DataSourceRegistryItem> updateRegistryItemFactory)
        {
            return GetRegistryOrThrowIfNotConcurrentType()
                .AddOrUpdate(key, k => addRegistryItemFactory(k), (k, e) => updateRegistryItemFactory(k, e));
        }

        public DataSourceRegistryItem AddOrUpdate(string key, DataSourceRegistryItem addRegistryItem, 
            Func<string, DataSourceRegistryItem, DataSourceRegistryItem> updateRegistryItemFactory)
        {
            return GetRegistryOrThrowIfNotConcurrentType()
                .AddOrUpdate(key, addRegistryItem, (k, e) => updateRegistryItemFactory(k, e));
        }

        /// <summary>
        /// ConcurrentDictionary's enumerator takes no snapshot, so entries added or removed during
        /// iteration may or may not appear, and iteration does not throw.
        /// </summary>
        public IEnumerator<KeyValuePair<string, DataSourceRegistryItem>> GetEnumerator()
        {
            return _registry.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public NpgsqlDataSource GetDataSource(string key = null)
        {
            _registry.TryGetValue(key ?? DefaultDataSourceName, out var item);

            return item?.DataSource;
        }

        public bool TryGetDataSource(string key, out NpgsqlDataSource dataSource)
        {
            var result = _registry.TryGetValue(key ?? DefaultDataSourceName, out var item);

            dataSource = result
                ? item.DataSource
                : null;

            return result;
        }

        /// <summary>
        /// Null only when no entry is found, since every item's Schema is non-empty.
        /// </summary>
        public string GetDbSchema(string key = null)
        {
            TryGet(key, out var registryItem);

            return registryItem?.Schema;
        }

        /// <summary>
        /// True exactly when an entry exists for the key or the default, because a found item never
        /// has a null Schema.
        /// </summary>
        public bool TryGetGetDbSchema(string key, out string schema)
        {
            schema = GetDbSchema(key);

            return schema is not null;
        }
    }

    public sealed class DataSourceRegistryItem
    {
        public NpgsqlDataSource DataSource { get; }
        public string Schema { get; }

        public DataSourceRegistryItem(NpgsqlDataSource dataSource, string schema)
        {
            DataSource = dataSource;
            // A null or empty schema falls back to "public", e.g. new DataSourceRegistryItem(ds,
            // "").Schema is "public"; whitespace-only strings are kept as given.
            Schema = string.IsNullOrEmpty(schema) 
                ? "public"
                : schema;
        }
    }
}
