/*
 * Registers PostgreSQL data sources in a ServiceCollection and resolves the registry to check its
 * keys, default source and connections. The theory runs the same steps through the configuration
 * extension and through the Npgsql extension, with either item as default, so both paths must fill
 * one shared registry. The last test covers the separate registry in the dependency-injection
 * namespace.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Di = Microsoft.Extensions.DependencyInjection;

namespace syntax.DbFx.Tests;

/// <summary>
/// Registering data sources in a ServiceCollection, with syntax.DbFx's two extension classes and
/// with the registry in Microsoft.Extensions.DependencyInjection.
/// </summary>
public class RegistrationTests
{
	[Theory]
	[InlineData(true, true)]
	[InlineData(true, false)]
	[InlineData(false, true)]
	[InlineData(false, false)]
	public async Task Registered_sources_share_one_registry_whose_connections_open(bool viaConfigurationExtension, bool secondIsDefault)
	{
		Func<IServiceCollection, IEnumerable<DataSourceConfigurationItem>, IServiceCollection> addAll = viaConfigurationExtension
			? DataSourceConfigurationExtension.AddDataSourcesToRegistry
			: NpgsqlServiceCollectionConfigurationExtensions.AddNpgsqlDataSourcesToRegistry;
		Func<IServiceCollection, string, string, IServiceCollection> addOne = viaConfigurationExtension
			? (s, key, schema) => s.AddDataSourceToRegistry(key, Db.Postgres, schema)
			: (s, key, schema) => s.AddNpgsqlDataSourceToRegistry(key, Db.Postgres, schema);
		var services = new ServiceCollection();

		addAll(services, new[]
		{
			new DataSourceConfigurationItem { Key = "a", ConnectionString = Db.Postgres, Schema = "acme_data_x" },
			new DataSourceConfigurationItem { Key = "b", ConnectionString = Db.Postgres, IsDefault = secondIsDefault },
		});
		// A differs from a only in case and is expected to add nothing and leave a's schema alone,
		// while c is added.
		addOne(services, "A", "other");
		addOne(services, "c", "other");

		var registry = (DataSourceRegistry<DbDataSource>)services.BuildServiceProvider().GetRequiredService<IDataSourceRegistry<DbDataSource>>();
		// Without an IsDefault flag, the first source added becomes the default.
		Assert.Equal(secondIsDefault ? "b" : "a", registry.DefaultDataSourceKey);
		Assert.Equal(new[] { "a", "b", "c" }, registry.Select(x => x.Key).Order());
		var a = registry.Get("a");
		Assert.Equal(("acme_data_x", "acme", DbInstanceType.Data), (a.Schema, a.DataOwner, a.InstanceType));
		// b was given no schema and gets public.
		Assert.Equal("public", registry.Get("B").Schema);
		// Without a key, a connection is opened on the default source.
		using var conn = await registry.OpenConnectionAsync();
		Assert.Equal(ConnectionState.Open, conn.State);
	}

	[Fact]
	public async Task Dependency_injection_registry_hands_out_connections_that_open()
	{
		var services = new ServiceCollection()
			.AddNpgsqlDataSourceToRegistry("main", Db.Postgres, true)
			.AddNpgsqlDataSourceRegistry(new[] { new Di.DataSourceConfigurationItem { Key = "second", ConnectionString = Db.Postgres } });

		var registry = services.BuildServiceProvider().GetRequiredService<Di.IDataSourceRegistry>();

		// The first call's true marks main as default, and both calls fill the same registry,
		// which therefore counts two.
		Assert.Equal(("main", 2), (registry.DefaultDataSourceName, registry.Count));
		using var conn = await registry.OpenConnectionAsync(null);
		Assert.Equal(ConnectionState.Open, conn.State);
		Assert.True(registry.TryGetConnection("second", out var second));
		// TryGetConnection hands back a closed connection for the caller to open.
		second.Open();
		Assert.Equal(ConnectionState.Open, second.State);
	}
}
