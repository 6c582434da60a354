/*
 * Maps keys, ignoring case, to items that pair a DbDataSource with its schema, owner, instance
 * type and provider. Lookups that accept a null key fall back to DefaultDataSourceKey. Most lookup
 * and connection methods return null or false for an unknown key, while Get, the indexer and
 * DefaultDbSchema throw instead. Operations that need atomic dictionary semantics reach the
 * ConcurrentDictionary through GetRegistryOrThrowIfNotConcurrentType. DataSourceRegistryItem
 * derives owner and instance type from schema names made of three underscore-separated parts.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace syntax.DbFx;

public sealed class DataSourceRegistry<T> : IEnumerable<KeyValuePair<string, DataSourceRegistryItem<T>>>, IDataSourceRegistry<T> where T: DbDataSource
{
	public string DefaultDataSourceKey { get; set; }

	/// <summary>
	/// Null when the default key is not registered, because GetDataSource uses TryGetValue.
	/// </summary>
	public T DefaultDataSource => GetDataSource();

	/// <summary>
	/// Uses Get, so it throws KeyNotFoundException when the default key is not registered.
	/// </summary>
	public string DefaultDbSchema => Get().Schema;

	/// <summary>
	/// Typed as IDictionary but always created as a ConcurrentDictionary, which
	/// GetRegistryOrThrowIfNotConcurrentType casts back to. Because of OrdinalIgnoreCase, "Main"
	/// and "MAIN" are the same key.
	/// </summary>
	private readonly IDictionary<string, DataSourceRegistryItem<T>> _registry = new ConcurrentDictionary<string, DataSourceRegistryItem<T>>(
		StringComparer.OrdinalIgnoreCase);

	public DataSourceRegistry(string defaultDataSourceKey = null)
	{
		DefaultDataSourceKey = defaultDataSourceKey;
	}

	public int Count => _registry.Count;
	/// <summary>
	/// The getter throws KeyNotFoundException for an unknown key.
	/// </summary>
	public DataSourceRegistryItem<T> this[string key] { get => _registry[key]; private set => _registry[key] = value; }

	private ConcurrentDictionary<string, DataSourceRegistryItem<T>> GetRegistryOrThrowIfNotConcurrentType()
	{
		if (_registry is ConcurrentDictionary<string, DataSourceRegistryItem<T>> concurrentRegistry)
		{
			return concurrentRegistry;
		}

		throw new InvalidOperationException("This DataSourceRegistry is not configured for concurrent operations. This exception should never be thrown in production code as the only public constructors create DataSourceRegistry instances of the correct form.");
	}

	public void Add(string key, DataSourceRegistryItem<T> registryItem)
	{
		// Unlike TryAdd, this throws ArgumentException when the key already exists.
		_registry.Add(key, registryItem);
	}

	public bool TryAdd(string key, DataSourceRegistryItem<T> registryItem)
	{
		// Returns false and leaves the existing item in place when the key is taken.
		return GetRegistryOrThrowIfNotConcurrentType().TryAdd(key, registryItem);
	}

	public DataSourceRegistryItem<T> Get(string key = null)
	{
		// Throws for an unknown key; with both key and DefaultDataSourceKey null, the null lookup
		// throws ArgumentNullException.
		return _registry[key ?? DefaultDataSourceKey];
	}

	public List<DataSourceRegistryItem<T>> GetAll()
	{
		// Values on a ConcurrentDictionary is a snapshot, so the returned list does not change
		// with later adds or removes.
		var values = _registry.Values;
		if (values == null)
		{
			return null;
		}
		return values.ToList();
	}

	public bool TryGet(string key, out DataSourceRegistryItem<T> registryItem)
	{
		// A null key resolves to DefaultDataSourceKey, so TryGet(null, ...) reports whether the
		// default is registered.
		return _registry.TryGetValue(key ?? DefaultDataSourceKey, out registryItem);
	}

	public DbConnection GetConnection(string key = null)
	{
		// Each call opens a new connection that the registry does not keep, so the caller must
		// dispose it.
		_registry.TryGetValue(key ?? DefaultDataSourceKey, out var registryItem);
		if (registryItem == null)
		{
			return null;
		}
		return registryItem.DataSource.OpenConnection();
	}

	public async Task<DbConnection> GetConnectionAsync(string key = null)
	{
		_registry.TryGetValue(key ?? DefaultDataSourceKey, out var registryItem);
		// Same behaviour as OpenConnectionAsync; only OpenConnectionAsync is part of
		// IDataSourceRegistry.
		return registryItem == null ? null : await registryItem.DataSource.OpenConnectionAsync();
	}

	public async Task<DbConnection> OpenConnectionAsync(string key = null)
	{
		_registry.TryGetValue(key ?? DefaultDataSourceKey, out var registryItem);
		return registryItem == null ? null : await registryItem.DataSource.OpenConnectionAsync();
	}

	public bool TryGetConnection(string key, out DbConnection connection)
	{
		var outcome = TryGetDataSource(key ?? DefaultDataSourceKey, out var dataSource);
		// A connection is opened only when the data source is found; otherwise the out value is
		// null and the method returns false.
		connection = outcome ? dataSource.OpenConnection() : null;
		return outcome;
	}

	public async Task<(bool, DbConnection)> TryGetConnectionAsync(string key)
	{
		var success = TryGetDataSource(key ?? DefaultDataSourceKey, out var dataSource);
		// Returns a tuple instead of an out parameter because async methods cannot declare out
		// parameters.
		var connection = success ? await dataSource.OpenConnectionAsync() : null;
		return (success, connection);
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
		return _registry.Remove(key);
	}

	public bool TryRemove(string key, out DataSourceRegistryItem<T> registryItem)
	{
		// The removed item is handed back; its data source is not disposed here.
		return GetRegistryOrThrowIfNotConcurrentType().TryRemove(key, out registryItem);
	}

	public bool TryUpdate(string key, DataSourceRegistryItem<T> newRegistryItem, DataSourceRegistryItem<T> comparisonRegistryItem)
	{
		// The comparison item is matched with default equality, which is reference equality
		// because DataSourceRegistryItem does not override Equals.
		return GetRegistryOrThrowIfNotConcurrentType().TryUpdate(key, newRegistryItem, comparisonRegistryItem);
	}

	public DataSourceRegistryItem<T> GetOrAdd(string key, Func<string, DataSourceRegistryItem<T>> registryItemFactory)
	{
		// Under contention ConcurrentDictionary may run the factory more than once, though only
		// one result is stored.
		return GetRegistryOrThrowIfNotConcurrentType().GetOrAdd(key, k => registryItemFactory(k));
	}

	public DataSourceRegistryItem<T> GetOrAdd(string key, DataSourceRegistryItem<T> registryItem)
	{
		return GetRegistryOrThrowIfNotConcurrentType().GetOrAdd(key, registryItem);
	}

	public DataSourceRegistryItem<T> AddOrUpdate(string key, Func<string, DataSourceRegistryItem<T>> addRegistryItemFactory, Func<string, DataSourceRegistryItem<T>, DataSourceRegistryItem<T>> updateRegistryItemFactory)
	{
		return GetRegistryOrThrowIfNotConcurrentType().AddOrUpdate(key, k => addRegistryItemFactory(k), (k, e) => updateRegistryItemFactory(k, e));
	}

	public DataSourceRegistryItem<T> AddOrUpdate(string key, DataSourceRegistryItem<T> addRegistryItem, Func<string, DataSourceRegistryItem<T>, DataSourceRegistryItem<T>> updateRegistryItemFactory)
	{
		return GetRegistryOrThrowIfNotConcurrentType().AddOrUpdate(key, addRegistryItem, (k, e) => updateRegistryItemFactory(k, e));
	}

	public IEnumerator<KeyValuePair<string, DataSourceRegistryItem<T>>> GetEnumerator()
	{
		// Enumerating the ConcurrentDictionary does not throw if the registry changes meanwhile,
		// and the changes may or may not appear.
		return _registry.GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	public T GetDataSource(string key = null)
	{
		_registry.TryGetValue(key ?? DefaultDataSourceKey, out var registryItem);
		return registryItem == null ? null : registryItem.DataSource;
	}

	public bool TryGetDataSource(string key, out T dataSource)
	{
		// Only a found item is dereferenced, so a missing key yields false and a null data source.
		var outcome = _registry.TryGetValue(key ?? DefaultDataSourceKey, out var registryItem);
		dataSource = !outcome ? null : registryItem.DataSource;
		return outcome;
	}

	public string GetDbSchema(string key = null)
	{
		// Item schemas are never null because the constructor substitutes "public", so null here
		// means the key was not found.
		TryGet(key, out var registryItem);
		return registryItem?.Schema;
	}

	public string GetDbSchemaOrDefault(string key = null)
	{
		// Falls back only when the key is missing, and DefaultDbSchema then throws if the default
		// key is not registered either.
		return GetDbSchema(key) ?? DefaultDbSchema;
	}

	public bool TryGetGetDbSchema(string key, out string schema)
	{
		schema = GetDbSchema(key);
		return schema != null;
	}

	public bool TryGetGetDbSchemaOrDefault(string key, out string schema)
	{
		// Can return false only when the key is missing and the default would yield null; a
		// missing default throws instead.
		schema = GetDbSchema(key) ?? DefaultDbSchema;
		return schema != null;
	}
}

/// <summary>
/// Immutable after construction; owner and instance type may be derived from the schema name.
/// </summary>
public sealed class DataSourceRegistryItem<T> where T : DbDataSource
{
	public T DataSource { get; }
	public string DataOwner { get; }
	public string Schema { get; }
	public DbInstanceType InstanceType { get; } = DbInstanceType.Customer;
	public DatabaseProvider? Provider { get; }

	public DataSourceRegistryItem(
		T dataSource,
		string schema,
		string dataOwner,
		DbInstanceType? instanceType,
		DatabaseProvider? provider
	)
	{
		// For schema "owner_data_vpn" with no instance type passed, the owner is "owner" (part 0)
		// and "data" is parsed into the instance type; if instanceType Data is passed, the owner
		// becomes "vpn" (part 2). The owner is chosen before parsing, using the passed instance
		// type.
		if (string.IsNullOrEmpty(dataOwner) && !string.IsNullOrEmpty(schema))
		{
			var components = schema.Split('_');
			if (components.Length == 3)
			{
				dataOwner = (instanceType ?? DbInstanceType.Customer) == DbInstanceType.Data ? components[2] : components[0];
				try
				{
					// When the middle part is not a DbInstanceType name, the exception is
					// swallowed and the passed instance type is kept.
					instanceType = (DbInstanceType)Enum.Parse(typeof(DbInstanceType), components[1], ignoreCase: true);
				}
				catch
				{

				}
			}
		}
		DataSource = dataSource;
		DataOwner = dataOwner;
		InstanceType = instanceType ?? DbInstanceType.Customer;
		Provider = provider;
		// A null or empty schema becomes "public" only after the derivation above, so that case
		// derives no owner.
		Schema = string.IsNullOrEmpty(schema) ? "public" : schema;
	}
}

/// <summary>
/// The registry as the DI extensions register it and SqlCmd's registry overloads use it.
/// </summary>
public interface IDataSourceRegistry<T> where T : DbDataSource
{
	bool TryAdd(string key, DataSourceRegistryItem<T> registryItem);

	/// <summary>
	/// In DataSourceRegistry a null key looks up the default key.
	/// </summary>
	bool TryGet(string key, out DataSourceRegistryItem<T> registryItem);

	Task<DbConnection> OpenConnectionAsync(string key = null);
}
