using syntax.DbFx.Dapper;
using Xunit;

namespace syntax.DbFx.Tests;

public class CmdTests
{
	public record Row(int Id, string Name);

	[Theory]
	[InlineData("postgresql")]
	[InlineData("mysql")]
	public async Task ExecuteAsync_and_QueryAsListAsync_round_trip_rows(string provider)
	{
		var cs = provider == "mysql" ? Db.MySql : Db.Postgres;
		var table = Db.NewTable();
		await Cmd.ExecuteAsync(cs, $"CREATE TABLE {table} (id int, name varchar(20))", null, provider, rethrowException: true);

		var inserted = await Cmd.ExecuteAsync(cs, $"INSERT INTO {table} (id, name) VALUES (@Id, @Name)",
			new[] { new Row(1, "one"), new Row(2, "two") }, provider, rethrowException: true);
		var rows = await Cmd.QueryAsListAsync<Row>(cs, $"SELECT id, name FROM {table} ORDER BY id", null, false, provider, rethrowException: true);

		Assert.Equal(2, inserted);
		Assert.Equal(new[] { new Row(1, "one"), new Row(2, "two") }, rows);
	}
}
