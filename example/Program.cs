// The start of a service that uses DbFx: bind "DataSources", register the sources, then query.
using System.Data.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using syntax.DbFx;
using syntax.DbFx.Dapper;

var configuration = new ConfigurationBuilder()
	.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
	.Build();
var dataSources = new DataSourcesConfiguration(null);
configuration.GetSection(DataSourcesConfiguration.DataSources).Bind(dataSources);
dataSources.AmendDatabaseSources();

var registry = new ServiceCollection()
	.AddDataSourcesToRegistry(dataSources.Database.Sources)
	.BuildServiceProvider()
	.GetRequiredService<IDataSourceRegistry<DbDataSource>>();

foreach (var source in dataSources.Database.Sources)
{
	registry.TryGet(source.Key, out var item);
	Console.WriteLine($"{source.Key}: schema {item.Schema}, instance type {item.InstanceType}");
}

// An empty name takes the default source; the rows are read back through a generated key.
await SqlCmd.ExecuteAsync(registry, "", "DROP TABLE IF EXISTS example_rows; CREATE TABLE example_rows (id int, name text)", null);
await SqlCmd.ExecuteAsync(registry, "", "INSERT INTO example_rows (id, name) VALUES (@Id, @Name)",
	new[] { new ExampleRow(1, "first"), new ExampleRow(2, "second") });
var rows = await SqlCmd.QueryAsListAsync<ExampleRow>(registry, "data_reports", "SELECT id, name FROM example_rows ORDER BY id", null, false);
rows.ForEach(Console.WriteLine);

record ExampleRow(int Id, string Name);
