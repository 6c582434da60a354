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

	/// <summary>A table name of its own for each test, so tests never see each other's rows.</summary>
	public static string NewTable() => "t_" + Guid.NewGuid().ToString("N")[..12];
}
