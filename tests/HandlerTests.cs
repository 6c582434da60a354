/*
 * Sends values through Cmd to the local PostgreSQL server to check two Dapper handlers end to end.
 */
using Dapper;
using syntax.DbFx.Dapper;
using syntax.DbFx.Handlers;
using Xunit;

namespace syntax.DbFx.Tests;

/// <summary>The Dapper handlers on PostgreSQL.</summary>
public class HandlerTests
{
	[Fact]
	public async Task JsonParameter_arrives_as_json()
	{
		// pg_typeof reports the parameter type as json and ->> reads a field from it, so both type
		// and content are checked.
		Assert.Equal("json:1", await Cmd.QueryFirstOrDefaultAsTypeAsync<string>(Db.Postgres, "SELECT pg_typeof(@j)::text || ':' || (@j ->> 'a')",
			new { j = new JsonParameter("{\"a\": 1}") }, "postgresql", rethrowException: true));
	}

	[Fact]
	public async Task PostgresDapperGenericArrayHandler_sends_and_reads_an_int_array()
	{
		// Dapper keeps the handler in a static, process-wide map.
		SqlMapper.AddTypeHandler(new PostgresDapperGenericArrayHandler<int>());

		Assert.Equal(new[] { 1, 2, 3 }, await Cmd.QueryFirstOrDefaultAsTypeAsync<int[]>(Db.Postgres, "SELECT @values",
			new { values = new[] { 1, 2, 3 } }, "postgresql", rethrowException: true));
	}
}
