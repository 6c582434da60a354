/*
 * Declares the registry contract that DataSourceRegistry implements. It mirrors
 * ConcurrentDictionary's add, update and remove operations over named DataSourceRegistryItem
 * entries and adds PostgreSQL-specific accessors. Members whose key is optional or null resolve it
 * to DefaultDataSourceName. Only a read-only indexer is exposed, so callers change entries through
 * the named methods.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Npgsql;

namespace syntax.DbFx
{
    public interface IDataSourceRegistry
    {
        string DefaultDataSourceName { get; }
        NpgsqlDataSource DefaultDataSource { get; }

        /// <summary>
        /// Throws when the key is absent, unlike the Try and Get*Source members, which report
        /// absence with null or false.
        /// </summary>
        DataSourceRegistryItem this[string key] { get; }
        int Count { get; }

        void Add(string key, DataSourceRegistryItem registryItem);

        DataSourceRegistryItem AddOrUpdate(string key, DataSourceRegistryItem addRegistryItem,
            Func<string, DataSourceRegistryItem, DataSourceRegistryItem> updateRegistryItemFactory);

        DataSourceRegistryItem AddOrUpdate(string key,
            Func<string, DataSourceRegistryItem> addRegistryItemFactory,
            Func<string, DataSourceRegistryItem, DataSourceRegistryItem> updateRegistryItemFactory);

        void Clear();

        bool ContainsKey(string key);

        DataSourceRegistryItem Get(string key = null);

        DataSourceRegistryItem GetDefault();

        /// <summary>
        /// Declared here because the interface does not extend IEnumerable; code that holds only
        /// IDataSourceRegistry can still use foreach, but not LINQ over IEnumerable.
        /// </summary>
        IEnumerator<KeyValuePair<string, DataSourceRegistryItem>> GetEnumerator();

        DataSourceRegistryItem GetOrAdd(string key, DataSourceRegistryItem registryItem);

        DataSourceRegistryItem GetOrAdd(string key, Func<string, DataSourceRegistryItem> registryItemFactory);

        bool Remove(string key);

        bool TryAdd(string key, DataSourceRegistryItem registryItem);

        bool TryGet(string key, out DataSourceRegistryItem registryItem);

        bool TryRemove(string key, out DataSourceRegistryItem registryItem);

        bool TryUpdate(string key, DataSourceRegistryItem newRegistryItem,
            DataSourceRegistryItem comparisonRegistryItem);

        /// <summary>
        /// Returns an unopened connection; OpenConnectionAsync is the variant that opens it first.
        /// </summary>
        NpgsqlConnection GetConnection(string key = null);

        Task<NpgsqlConnection> OpenConnectionAsync(string key = null);

        bool TryGetConnection(string key, out NpgsqlConnection connection);

        NpgsqlDataSource GetDataSource(string key = null);

        bool TryGetDataSource(string key, out NpgsqlDataSource dataSource);

        string GetDbSchema(string key = null);

        /// <summary>
        /// Succeeds whenever an entry is found, because the implementation gives every item a
        /// non-empty schema.
        /// </summary>
        bool TryGetGetDbSchema(string key, out string schema);
    }
}
