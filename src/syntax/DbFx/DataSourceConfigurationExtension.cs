/*
 * Builds Npgsql data sources from configuration items and stores them in a data source registry
 * registered in the service collection. AddDataSourceToRegistry wraps its arguments in one item
 * and passes it to AddDataSourcesToRegistry. That method resolves an existing registry from a
 * temporary provider, or creates one whose default key comes from the items. It then builds and
 * adds each item whose key is not yet present. TryAddSingleton keeps any registration already in
 * place.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Npgsql;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;

namespace syntax.DbFx;

public static class DataSourceConfigurationExtension
{
	public static IServiceCollection AddDataSourceToRegistry(
		this IServiceCollection serviceCollection,
		string key,
		string connectionString,
		string dbSchema,
		bool isDefault = false,
		Action<NpgsqlDataSourceBuilder> dataSourceBuilderAction = null
	)
	{
		return AddDataSourcesToRegistry(serviceCollection, new List<DataSourceConfigurationItem>
		{
			new DataSourceConfigurationItem
			{
				Key = key,
				ConnectionString = connectionString,
				Schema = dbSchema,
				IsDefault = isDefault,
				DataSourceBuilderAction = dataSourceBuilderAction,
			},
		});
	}

	public static IServiceCollection AddDataSourcesToRegistry(
		this IServiceCollection serviceCollection,
		IEnumerable<DataSourceConfigurationItem> dataSources
	)
	{
		// Returning early here guarantees at least one item, so First() below cannot throw on an
		// empty sequence.
		if (dataSources == null || !dataSources.Any())
		{
			return serviceCollection;
		}

		using (var services = serviceCollection.BuildServiceProvider().CreateScope())
		{
			var registry = services.ServiceProvider.GetService<IDataSourceRegistry<DbDataSource>>();
			if (registry == null)
			{
				// The first item flagged IsDefault wins; with none flagged, keys "a" and "b" give
				// default "a".
				var defaultDataSource = dataSources.FirstOrDefault(x => x.IsDefault) ?? dataSources.First();
				registry = new DataSourceRegistry<DbDataSource>(defaultDataSource?.Key);
			}

			foreach (var source in dataSources)
			{
				// Keys compare case-insensitively, so an item keyed "Main" is skipped when "main"
				// is already registered, and the first of two duplicates wins.
				registry.TryGet(source.Key, out var exist);
				if (exist == null)
				{
					var builder = new NpgsqlDataSourceBuilder(source.ConnectionString);
					// The container's logger factory is applied before the item's builder action,
					// so that action can replace it.
					builder.UseLoggerFactory(services.ServiceProvider.GetService<Microsoft.Extensions.Logging.ILoggerFactory>());
					source.DataSourceBuilderAction?.Invoke(builder);
					var dataSource = builder.Build();
					// Owner and instance type are passed as null so the item constructor derives
					// them from the schema name; the configuration item's own DataOwner and
					// InstanceType are not used here.
					registry.TryAdd(source.Key, new DataSourceRegistryItem<DbDataSource>(dataSource, source.Schema, null, null, source.Provider));
				}
			}

			serviceCollection.TryAddSingleton(registry);
		}

		return serviceCollection;
	}
}

public class DataSourceConfigurationItem : ICloneable
{
	public string Key { get; set; }
	public string ConnectionString { get; set; }
	public string DataOwner { get; set; }
	public string Schema { get; set; }
	public bool IsDefault { get; set; }
	public DatabaseProvider Provider { get; set; }
	/// <summary>
	/// Defaults to Customer when configuration leaves it unset.
	/// </summary>
	public DbInstanceType InstanceType { get; set; } = DbInstanceType.Customer;
	public Action<NpgsqlDataSourceBuilder> DataSourceBuilderAction { get; set; }

	/// <summary>
	/// MemberwiseClone is shallow, so the clone shares the same builder action delegate.
	/// </summary>
	public object Clone()
	{
		return this.MemberwiseClone();
	}
}
