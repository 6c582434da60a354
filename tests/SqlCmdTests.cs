/*
 * Runs SqlCmd commands and queries against a fresh table on the local PostgreSQL server, either on
 * a caller's connection or by key through a registry built in a ServiceCollection. xUnit creates a
 * new instance for each test, so each test gets its own registry and a new table seeded with rows
 * 1 and 2. The cases check what each query shape returns for one row, many rows and no rows, and
 * when errors are thrown or swallowed.
 */
using System.Data.Common;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using syntax.DbFx.Dapper;
using Xunit;

namespace syntax.DbFx.Tests;

/// <summary>
/// SqlCmd on a caller's connection, and by registry name after registration in a ServiceCollection,
/// where "main" is the default source and "other" a second one on the same database.
/// </summary>
public class SqlCmdTests
{
	/// <summary>
	/// As a positional record, Row compares by value, so mapped lists can be checked with
	/// Assert.Equal.
	/// </summary>
	public record Row(int Id, string Name);

	private readonly IDataSourceRegistry<DbDataSource> _registry = new ServiceCollection()
		.AddDataSourceToRegistry("main", Db.Postgres, "public", isDefault: true)
		.AddDataSourceToRegistry("other", Db.Postgres, "public")
		.BuildServiceProvider().GetRequiredService<IDataSourceRegistry<DbDataSource>>();

	private readonly string _table = Db.NewTable();

	[Fact]
	public async Task ExecuteAsync_on_a_callers_transaction_is_gone_after_rollback_and_kept_by_registry_name()
	{
		using (var conn = new NpgsqlConnection(Db.Postgres))
		{
			conn.Open();
			using var transaction = conn.BeginTransaction();
			Assert.Equal(1, await SqlCmd.ExecuteAsync(conn, $"INSERT INTO {_table} VALUES (3, 'three')", null, transaction));
			// Rolling back removes row 3; the next insert runs by registry with an empty key, and
			// its row 4 is kept.
			transaction.Rollback();
		}
		Assert.Equal(1, await SqlCmd.ExecuteAsync(_registry, "", $"INSERT INTO {_table} VALUES (4, 'four')", null));

		// Reading through other, a second source on the same database, shows rows 1, 2 and 4.
		Assert.Equal(new[] { 1, 2, 4 }, await SqlCmd.QueryAsListAsync<int>(_registry, "other", $"SELECT id FROM {_table} ORDER BY id", null, false));
	}

	[Fact]
	public async Task QueryFirstOrDefaultAsync_and_QuerySingleOrDefaultAsync_read_one_value()
	{
		Assert.Equal("one", await SqlCmd.QueryFirstOrDefaultAsync<string>(_registry, "main", $"SELECT name FROM {_table} ORDER BY id", null));
		Assert.Equal("two", await SqlCmd.QuerySingleOrDefaultAsync<string>(_registry, "main", $"SELECT name FROM {_table} WHERE id = @id", new { id = 2 }));
		// Two rows make the single-row query throw InvalidOperationException by default; with
		// rethrowException false the same failure gives default(int), which is 0.
		await Assert.ThrowsAsync<InvalidOperationException>(() => SqlCmd.QuerySingleOrDefaultAsync<string>(_registry, "main", $"SELECT name FROM {_table}", null));
		Assert.Equal(0, await SqlCmd.QuerySingleOrDefaultAsync<int>(_registry, "main", $"SELECT id FROM {_table}", null, rethrowException: false));
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public async Task QueryAsDictionaryListAsync_gives_a_dictionary_a_row_and_for_no_rows_null_or_empty(bool returnNullOnEmpty)
	{
		var rows = await SqlCmd.QueryAsDictionaryListAsync<string, object>(_registry, "main", $"SELECT id, name FROM {_table} ORDER BY id", null, returnNullOnEmpty);
		var none = await SqlCmd.QueryAsDictionaryListAsync<string, object>(_registry, "main", $"SELECT id FROM {_table} WHERE id = 0", null, returnNullOnEmpty);

		// Each row is a dictionary keyed by column name, and id keeps its int value.
		Assert.Equal(new object[] { 1, "one", 2, "two" }, rows.SelectMany(r => new[] { r["id"], r["name"] }));
		Assert.Equal(returnNullOnEmpty, none == null);
	}

	[Fact]
	public async Task QueryFirstOrDefaultAsDictionaryAsync_gives_the_first_row_or_for_no_rows_empty_or_null()
	{
		Assert.Equal(new Dictionary<string, string> { ["id"] = "1", ["name"] = "one" },
			await SqlCmd.QueryFirstOrDefaultAsDictionaryAsync<string, string>(_registry, "main", $"SELECT id, name FROM {_table} ORDER BY id", null, false));
		// The last argument chooses between an empty dictionary and null for no rows; values are
		// read as strings, so id comes back as "1".
		Assert.Empty(await SqlCmd.QueryFirstOrDefaultAsDictionaryAsync<string, string>(_registry, "main", $"SELECT id FROM {_table} WHERE id = 0", null, false));
		Assert.Null(await SqlCmd.QueryFirstOrDefaultAsDictionaryAsync<string, string>(_registry, "main", $"SELECT id FROM {_table} WHERE id = 0", null, true));
	}

	[Fact]
	public async Task QuerySingleOrDefaultAsDictionaryAsync_throws_for_more_than_one_row_or_gives_null_or_empty()
	{
		Assert.Equal(new Dictionary<string, string> { ["name"] = "two" },
			await SqlCmd.QuerySingleOrDefaultAsDictionaryAsync<string, string>(_registry, "main", $"SELECT name FROM {_table} WHERE id = 2", null, false));
		await Assert.ThrowsAsync<InvalidOperationException>(() =>
			SqlCmd.QuerySingleOrDefaultAsDictionaryAsync<string, string>(_registry, "main", $"SELECT name FROM {_table}", null, false));
		// Without rethrowing, two rows give null, while no rows give an empty dictionary because
		// returnNullOnEmpty is false.
		Assert.Null(await SqlCmd.QuerySingleOrDefaultAsDictionaryAsync<string, string>(_registry, "main", $"SELECT name FROM {_table}", null, false, rethrowException: false));
		Assert.Empty(await SqlCmd.QuerySingleOrDefaultAsDictionaryAsync<string, string>(_registry, "main", $"SELECT name FROM {_table} WHERE id = 0", null, false));
	}

	[Fact]
	public async Task QueryKeyValueAsDictionaryAsync_reads_key_and_val_columns_and_gives_null_for_no_rows_when_asked()
	{
		Assert.Equal(new Dictionary<int, string> { [1] = "one", [2] = "two" },
			await SqlCmd.QueryKeyValueAsDictionaryAsync<int, string>(_registry, "main", $"SELECT id AS key, name AS val FROM {_table}", null, false));
		Assert.Null(await SqlCmd.QueryKeyValueAsDictionaryAsync<int, string>(_registry, "main", $"SELECT id AS key, name AS val FROM {_table} WHERE id = 0", null, true));
	}

	[Fact]
	public async Task QueryAsListAsync_and_QueryAsIEnumerableAsync_map_rows_and_give_null_for_no_rows_when_asked()
	{
		var expected = new[] { new Row(1, "one"), new Row(2, "two") };

		Assert.Equal(expected, await SqlCmd.QueryAsListAsync<Row>(_registry, "main", $"SELECT id, name FROM {_table} ORDER BY id", null, false));
		Assert.Equal(expected, await SqlCmd.QueryAsIEnumerableAsync<Row>(_registry, "main", $"SELECT id, name FROM {_table} ORDER BY id", null, false));
		Assert.Null(await SqlCmd.QueryAsListAsync<Row>(_registry, "main", $"SELECT id, name FROM {_table} WHERE id = 0", null, true));
		Assert.Null(await SqlCmd.QueryAsIEnumerableAsync<Row>(_registry, "main", $"SELECT id, name FROM {_table} WHERE id = 0", null, true));
	}
}
