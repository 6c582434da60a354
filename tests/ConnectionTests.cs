/*
 * Checks how Connection maps a provider name to a DatabaseProvider and to a concrete connection,
 * and the helpers that open one. The mapping tests need no server; the open tests use the local
 * PostgreSQL and MySQL strings from Db.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using MySql.Data.MySqlClient;
using Npgsql;
using Xunit;

namespace syntax.DbFx.Tests;

/// <summary>Opening connections by provider name.</summary>
public class ConnectionTests
{
	/// <summary>
	/// Matching ignores case and accepts aliases; an unknown name such as oracle, or null, falls
	/// back to MSSQL.
	/// </summary>
	[Theory]
	[InlineData("postgresql", DatabaseProvider.PostgreSql)]
	[InlineData("Postgres", DatabaseProvider.PostgreSql)]
	[InlineData("PGSQL", DatabaseProvider.PostgreSql)]
	[InlineData("MySql", DatabaseProvider.MySql)]
	[InlineData("db2", DatabaseProvider.DB2)]
	[InlineData("IBMDADB2", DatabaseProvider.DB2)]
	[InlineData("mssql", DatabaseProvider.MSSQL)]
	[InlineData("sqlclient", DatabaseProvider.MSSQL)]
	[InlineData("System.Data.SqlClient", DatabaseProvider.MSSQL)]
	[InlineData("oracle", DatabaseProvider.MSSQL)]
	[InlineData(null, DatabaseProvider.MSSQL)]
	public void GetDatabaseProvider_maps_each_name_and_falls_back_to_MSSQL(string? name, DatabaseProvider expected)
	{
		Assert.Equal(expected, Connection.GetDatabaseProvider(name));
	}

	/// <summary>
	/// db2 is expected to give a SqlConnection; an empty connection string is enough because the
	/// connection stays closed.
	/// </summary>
	[Theory]
	[InlineData("pgsql", typeof(NpgsqlConnection))]
	[InlineData("postgres", typeof(NpgsqlConnection))]
	[InlineData("PostgreSQL", typeof(NpgsqlConnection))]
	[InlineData("MySQL", typeof(MySqlConnection))]
	[InlineData("sqlclient", typeof(SqlConnection))]
	[InlineData("System.Data.SqlClient", typeof(SqlConnection))]
	[InlineData("db2", typeof(SqlConnection))]
	public void CreateDbConnection_builds_the_providers_connection_unopened(string name, Type expected)
	{
		using var conn = Connection.CreateDbConnection(name, "");

		Assert.IsType(expected, conn);
		Assert.Equal(ConnectionState.Closed, conn.State);
	}

	[Theory]
	[InlineData("postgresql")]
	[InlineData("mysql")]
	public async Task CreateOpenDbConnection_and_OpenDbConnectionAsync_open_the_server(string provider)
	{
		using var conn = Connection.CreateOpenDbConnection(provider, Db.For(provider));
		using var asyncConn = await Connection.OpenDbConnectionAsync(provider, Db.For(provider));

		Assert.Equal((ConnectionState.Open, ConnectionState.Open), (conn.State, asyncConn.State));
	}

	[Fact]
	public void TryOpenConnection_opens_a_closed_connection_and_leaves_an_open_one()
	{
		using var conn = Connection.CreateDbConnection("postgresql", Db.Postgres);

		conn.TryOpenConnection();
		// This second call finds the connection already open and must leave it open without
		// throwing.
		conn.TryOpenConnection();

		Assert.Equal(ConnectionState.Open, conn.State);
	}
}
