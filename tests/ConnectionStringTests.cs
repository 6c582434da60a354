/*
 * Checks how Connection reads a connection string into ConnectionStringProperties, writes one back
 * per provider and describes it as JSON, and how the DbProvider entry inside Application Name is
 * parsed and printed. The rebuild tests feed ExtractPropertiesFromConnectionString into
 * RebuildConnectionString, so a change to either method shows up in both.
 */
using System.Text.Json;
using Npgsql;
using Xunit;

namespace syntax.DbFx.Tests;

/// <summary>Parsing, rebuilding and describing connection strings.</summary>
public class ConnectionStringTests
{
	/// <summary>
	/// Ten properties are joined with single spaces, so an empty value leaves two spaces in a row.
	/// Host=pghost:5433 keeps the whole value as Server and still yields Port 5433. With a null
	/// provider, the name comes from DbProvider inside Application Name, even after a |-separated
	/// entry. A string that does not parse gives MSSQL with every field empty or zero.
	/// </summary>
	[Theory]
	[InlineData("postgresql", "Host=pghost:5433;Username=u;Password=p;Database=d;SSL Mode=Require;Timeout=15;Trust Server Certificate=false",
		"PostgreSql postgresql pghost:5433 5433 u p d 15 True False")]
	[InlineData("mysql", "Server=myhost;Port=3307;User=u;Password=p;Database=d",
		"MySql mysql myhost 3307 u p d 0  ")]
	[InlineData("sqlclient", "Server=sqlhost;Database=d;User ID=u;Password=p;Connect Timeout=20;Encrypt=true;TrustServerCertificate=false",
		"MSSQL sqlclient sqlhost 0 u p d 20 True False")]
	[InlineData(null, "Host=pghost;Username=u;Application Name=DbProvider=PostgreSql",
		"PostgreSql PostgreSql pghost 0 u   0  ")]
	[InlineData(null, "Server=myhost;User=u;Application Name=My Client|DbProvider=mysql", "MySql MySql myhost 0 u   0  ")]
	[InlineData("postgresql", "not a connection string", "MSSQL   0      ")]
	public void ExtractPropertiesFromConnectionString_reads_each_providers_keys(string? provider, string connectionString, string expected)
	{
		var p = Connection.ExtractPropertiesFromConnectionString("main", provider, connectionString);

		Assert.Equal(expected, $"{p.DatabaseProvider} {p.ProviderName} {p.Server} {p.Port} {p.UserID} {p.Password} {p.Database} {p.ConnectTimeout} {p.EncryptConnection} {p.TrustServerCertificate}");
	}

	/// <summary>
	/// VerifyCA comes back as VerifyFull with Trust Server Certificate=false. SQL Server writes
	/// PWD, DB2 writes UID and PWD plus a Connect Timeout of 15 it was not given, and MySQL is the
	/// only case without an Application Name.
	/// </summary>
	[Theory]
	[InlineData("postgresql", "Host=pghost:5433;Username=u;Password=p;Database=d;Timeout=15",
		"Database=d; Integrated Security=false; Host=pghost:5433; Username=u; Password=p; Timeout=15; Application Name=DbProvider=postgresql")]
	[InlineData("postgresql", "Host=pghost;Username=u;SSL Mode=VerifyCA",
		"Integrated Security=false; Host=pghost; Username=u; SSL Mode=VerifyFull; Trust Server Certificate=false; Application Name=DbProvider=postgresql")]
	[InlineData("mysql", "Server=myhost;Port=3307;User=u;Password=p;Database=d",
		"Database=d; Integrated Security=false; Server=myhost; Port=3307; User=u; Password=p")]
	[InlineData("sqlclient", "Server=sqlhost;Database=d;User ID=u;Password=p;Connect Timeout=20",
		"Database=d; Integrated Security=false; Server=sqlhost; User ID=u; PWD=p; Connect Timeout=20; Application Name=DbProvider=sqlclient")]
	[InlineData("db2", "Server=db2host;Database=d;User ID=u;Password=p",
		"Database=d; Integrated Security=false; Server=db2host; UID=u; PWD=p; Connect Timeout=15; Application Name=DbProvider=db2")]
	public void RebuildConnectionString_writes_each_providers_keys(string provider, string connectionString, string expected)
	{
		Assert.Equal(expected, Connection.RebuildConnectionString(Connection.ExtractPropertiesFromConnectionString("main", provider, connectionString)));
	}

	[Fact]
	public void Rebuilt_PostgreSQL_connection_string_opens()
	{
		// Runs a full extract-and-rebuild round trip on the shared PostgreSQL string; opening
		// without an exception is the check.
		var rebuilt = Connection.RebuildConnectionString(Connection.ExtractPropertiesFromConnectionString("main", "postgresql", Db.Postgres));

		using var conn = new NpgsqlConnection(rebuilt);
		conn.Open();
	}

	[Fact]
	public void GetConnectionConfigurationFromConnectionString_gives_json_on_one_line_by_Application_Name_or_for_SQL_Server()
	{
		// Passing true asks for one-line JSON, checked by the absence of a newline; the second
		// string has no provider or Application Name, and its backslash instance name must survive
		// into server.
		var json = Connection.GetConnectionConfigurationFromConnectionString("main", "Server=myhost;Port=3307;User=u;Password=p;Database=d;Application Name=DbProvider=mysql", true);
		var sqlServer = JsonDocument.Parse(Connection.GetConnectionConfigurationFromConnectionString("main", @"Server=sqlhost\SQLEXPRESS;Database=d;User ID=u;Password=p")).RootElement;

		var root = JsonDocument.Parse(json).RootElement;
		Assert.DoesNotContain("\n", json);
		Assert.Equal("MySql myhost 3307 d u", string.Join(" ", new[] { "dbProvider", "server", "port", "database", "userID" }.Select(k => root.GetProperty(k).GetString())));
		Assert.Equal(@"sqlhost\SQLEXPRESS d u", string.Join(" ", new[] { "server", "database", "userID" }.Select(k => sqlServer.GetProperty(k).GetString())));
	}

	[Fact]
	public void Application_Name_properties_round_trip_and_ignore_case()
	{
		var props = new ConnectionStringProperties();
		props.SetApplicationNameCustomProperties("Server=s;Application Name=Origin=Web|DbProvider=mysql");

		// A whitespace-only string returns null and leaves the entries read on the line above in
		// place.
		Assert.Null(props.SetApplicationNameCustomProperties(" "));
		Assert.Equal("mysql", props.ApplicationNameCustomProperties["dbprovider"]);
		// Entries are joined with " | " and keep their written case, while lookups such as
		// dbprovider ignore case.
		Assert.Equal("Origin=Web | DbProvider=mysql", props.GetApplicationNameCustomPropertiesAsString());
		var withName = props.GetApplicationNameCustomPropertiesAsString(includeApplicationNameProperty: true);
		Assert.Equal("Application Name=\"Origin=Web | DbProvider=mysql\"", withName);
		Assert.Equal(props.ApplicationNameCustomProperties, ConnectionStringProperties.ApplicationNameToDictionary(withName));
	}
}
