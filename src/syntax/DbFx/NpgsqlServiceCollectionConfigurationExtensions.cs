/*
 * Registers Npgsql data sources in a data source registry as AddDataSourcesToRegistry does, with
 * two differences: the temporary service provider is disposed along with its scope, and no logger
 * factory is attached unless an item's builder action attaches one. The single-item overload
 * delegates to the list overload. The default key is the first IsDefault item, or else the first
 * item. Existing keys are skipped, and TryAddSingleton keeps any registration already in place.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Npgsql;
using System.Transactions;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace syntax.DbFx;

public static class NpgsqlServiceCollectionConfigurationExtensions
{
	public static IServiceCollection AddNpgsqlDataSourceToRegistry(
		this IServiceCollection serviceCollection,
		string key,
		string connectionString,
		string dbSchema,
		bool isDefault = false,
		Action<NpgsqlDataSourceBuilder> dataSourceBuilderAction = null
	)
	{
		return AddNpgsqlDataSourcesToRegistry(serviceCollection, new List<DataSourceConfigurationItem>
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

	public static IServiceCollection AddNpgsqlDataSourcesToRegistry(
		this IServiceCollection serviceCollection,
		IEnumerable<DataSourceConfigurationItem> dataSources
	)
	{
		if (dataSources == null || !dataSources.Any())
		{
			return serviceCollection;
		}

		// Nothing built from this provider outlives the call, so it is disposed with its scope.
		using (var provider = serviceCollection.BuildServiceProvider())
		using (var services = provider.CreateScope())
		{
			var registry = services.ServiceProvider.GetService<IDataSourceRegistry<DbDataSource>>();
			if (registry == null)
			{
				// The early return above guarantees at least one item, so First() cannot throw.
				var defaultDataSource = dataSources.FirstOrDefault(x => x.IsDefault) ?? dataSources.First();
				registry = new DataSourceRegistry<DbDataSource>(defaultDataSource?.Key);
			}

			foreach (var source in dataSources)
			{
				// Lookup ignores case; when the key is present the existing data source is kept
				// and no builder is created for this item.
				registry.TryGet(source.Key, out var exist);
				if (exist == null)
				{
					var builder = new NpgsqlDataSourceBuilder(source.ConnectionString);
					source.DataSourceBuilderAction?.Invoke(builder);
					var dataSource = builder.Build();
					// Owner and instance type are passed as null, so a schema such as
					// "owner_data_vpn" has them derived by the item constructor.
					registry.TryAdd(source.Key, new DataSourceRegistryItem<DbDataSource>(dataSource, source.Schema, null, null, source.Provider));
				}
			}

			serviceCollection.TryAddSingleton(registry);
		}

		return serviceCollection;
	}
}
