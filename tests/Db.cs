using syntax.DbFx.Dapper;
using Xunit;

// Serilog's static logger and the Dapper type handlers are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace syntax.DbFx.Tests;

/// <summary>
/// Connection strings of the servers that scripts/start-databases.sh starts on this machine;
/// DBFX_POSTGRES and DBFX_MYSQL point the tests elsewhere.
/// </summary>
public static class Db
{
	public static readonly string Postgres = Environment.GetEnvironmentVariable("DBFX_POSTGRES")
		?? "Host=localhost;Port=5432;Username=dbfx;Password=dbfx;Database=dbfx";

	public static readonly string MySql = Environment.GetEnvironmentVariable("DBFX_MYSQL")
		?? "Server=localhost;Port=3306;User=dbfx;Password=dbfx;Database=dbfx";

	public static string For(string provider) => provider == "mysql" ? MySql : Postgres;

	/// <summary>A table of the test's own, holding the rows (1, 'one') and (2, 'two').</summary>
	public static string NewTable(string provider = "postgresql")
	{
		var table = "t_" + Guid.NewGuid().ToString("N")[..12];
		Cmd.Execute(For(provider), $"CREATE TABLE {table} (id int, name varchar(20)); INSERT INTO {table} VALUES (1, 'one'), (2, 'two')",
			null, provider, rethrowException: true);
		return table;
	}
}
