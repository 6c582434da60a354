/*
 * Builds a "DataSources" JSON document in memory, binds it into DataSourcesConfiguration, amends
 * its database sources and checks the result. Bind is the shared setup, and one test also
 * registers the sources in a ServiceCollection and opens a connection through the registry. The
 * cases cover keys and schemas generated from AdditionalSources, what happens without a default
 * source, and how UseLogger depends on a logger factory.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace syntax.DbFx.Tests;

/// <summary>The "DataSources" section bound from JSON, amended, then registered.</summary>
public class ConfigurationTests
{
	private static DataSourcesConfiguration Bind(ILoggerFactory loggerFactory, bool mainIsDefault = true)
	{
		// Two dollar signs keep single braces as JSON and make {{...}} interpolate; Main's
		// IsDefault is switchable so generation can be tested without a default.
		var json = $$"""
			{ "DataSources": { "Database": {
				"Sources": [
					{ "Key": "Main", "ConnectionString": "{{Db.Postgres}}", "Schema": "acme_customer_main", "IsDefault": {{(mainIsDefault ? "true" : "false")}}, "Provider": "PostgreSql", "UseLogger": true },
					{ "Key": "data_b", "ConnectionString": "{{Db.Postgres}}", "Schema": "explicit_b" }
				],
				"AdditionalSources": [ { "InstanceType": "Data", "Names": [ "A", "B" ], "InstancePrefix": "Data_", "SchemaPrefix": "Acme_Data_", "UseLogger": true } ]
			} } }
			""";
		var configuration = new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json))).Build();
		var config = new DataSourcesConfiguration(loggerFactory);
		configuration.GetSection(DataSourcesConfiguration.DataSources).Bind(config);
		// Runs after binding so it sees the JSON values; the tests expect prefix plus name
		// lowercased, so Data_ + A gives key data_a and Acme_Data_ + A gives schema acme_data_a,
		// while for B the explicit data_b keeps its schema explicit_b.
		config.AmendDatabaseSources();
		return config;
	}

	[Fact]
	public async Task Amended_sources_are_registered_with_generated_keys_and_schemas()
	{
		var config = Bind(null);

		var registry = (DataSourceRegistry<DbDataSource>)new ServiceCollection().AddDataSourcesToRegistry(config.Database.Sources)
			.BuildServiceProvider().GetRequiredService<IDataSourceRegistry<DbDataSource>>();

		var generated = config.Database.Sources.Single(x => x.Key == "data_a");
		Assert.Equal(("acme_data_a", Db.Postgres, DatabaseProvider.PostgreSql, DbInstanceType.Data),
			(generated.Schema, generated.ConnectionString, generated.Provider, generated.InstanceType));
		Assert.Equal("explicit_b", config.Database.Sources.Single(x => x.Key == "data_b").Schema);
		// Main, data_b and the generated data_a make three, and the lookup by DATA_A below shows
		// that keys ignore case.
		Assert.Equal(("Main", 3), (registry.DefaultDataSourceKey, registry.Count));
		var item = registry.Get("DATA_A");
		Assert.Equal(("acme", DbInstanceType.Data), (item.DataOwner, item.InstanceType));
		using var conn = await registry.OpenConnectionAsync("data_a");
		Assert.Equal(ConnectionState.Open, conn.State);
	}

	[Fact]
	public void Without_a_default_source_nothing_is_generated()
	{
		Assert.Equal(new[] { "Main", "data_b" }, Bind(null, mainIsDefault: false).Database.Sources.Select(x => x.Key));
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void UseLogger_sets_a_builder_action_only_with_a_logger_factory(bool withLoggerFactory)
	{
		var sources = Bind(withLoggerFactory ? NullLoggerFactory.Instance : null).Database.Sources;

		// Sources come in the order Main, data_b, data_a: the two with UseLogger get a builder
		// action only when a factory is passed, and data_b never does.
		Assert.Equal(new[] { withLoggerFactory, false, withLoggerFactory }, sources.Select(x => x.DataSourceBuilderAction != null));
	}
}
