/*
 * Registers named Npgsql data sources in one shared registry service. Each call builds a temporary
 * provider to find a registry that is already registered. It fills that registry, or a new one,
 * with sources built from the entries. Keys already present are skipped, so repeated calls add to
 * the same instance instead of replacing it.
 */
using Microsoft.Extensions.DependencyInjection.Extensions;
using Npgsql;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class NpgsqlServiceCollectionConfigurationExtensions
    {
        /// <summary>
        /// Wraps a single entry in a one-item list, so it follows exactly the same merge rules as
        /// the list overload.
        /// </summary>
        public static IServiceCollection AddNpgsqlDataSourceToRegistry(
            this IServiceCollection serviceCollection,
            string key,
            string connectionString,
            bool isDefault = false,
            Action<NpgsqlDataSourceBuilder> dataSourceBuilderAction = default!)
        {
            return serviceCollection
                .AddNpgsqlDataSourceRegistry(new List<DataSourceConfigurationItem>
                {
                    new()
                    {
                        Key = key,
                        ConnectionString = connectionString,
                        IsDefault = isDefault,
                        DataSourceBuilderAction = dataSourceBuilderAction
                    }
                });
        }

        public static IServiceCollection AddNpgsqlDataSourceRegistry(
            this IServiceCollection serviceCollection,
            IEnumerable<DataSourceConfigurationItem> dataSources)
        {
            // A null or empty list leaves the services untouched and registers no registry.
            if (dataSources == default || !dataSources.Any()) return serviceCollection;

            // The temporary provider sees only services registered so far, including a registry
            // instance added by an earlier call.
            using var tempServices = serviceCollection.BuildServiceProvider().CreateScope();
            var registry = tempServices.ServiceProvider.GetService<IDataSourceRegistry>();
            if (registry == null)
            {
                // Picks the first entry flagged as default, or else the first entry; entries [a,
                // b(default)] give "b", and [a, b] give "a".
                registry = new DataSourceRegistry((dataSources.FirstOrDefault(x => x.IsDefault) ?? dataSources.First())?.Key);
            }
            foreach (var section in dataSources)
            {
                registry.TryGet(section.Key!, out var item);
                // An existing source for the key is kept, and its entry's connection string and
                // builder action are ignored.
                if (item != null) continue;

                var builder = new NpgsqlDataSourceBuilder(section.ConnectionString);
                builder.UseLoggerFactory(tempServices.ServiceProvider.GetService<Microsoft.Extensions.Logging.ILoggerFactory>());
                // The caller's action runs after the logger factory is set, so it can override the
                // logging setup.
                section.DataSourceBuilderAction?.Invoke(builder);

                item = builder.Build();
                registry.TryAdd(section.Key, item);
            }
            // Registers only when no IDataSourceRegistry exists yet; a registry found earlier was
            // filled in place above, so nothing needs re-registering.
            serviceCollection.TryAddSingleton(registry);
            return serviceCollection;
        }
    }

    /// <summary>
    /// Holds one data source entry; Key names it in the registry, and DataSourceBuilderAction can
    /// adjust the builder before the source is built.
    /// </summary>
    public record DataSourceConfigurationItem
    {
        public string? Key { get; set; }
        public string? ConnectionString { get; set; }
        public bool IsDefault { get; set; }
        public Action<NpgsqlDataSourceBuilder>? DataSourceBuilderAction { get; set; }
    }
}
