/*
 * Runs the same Cmd calls against PostgreSQL and MySQL and checks the results against literal
 * expected rows, so both providers must map columns the same way. Each test covers a mapped
 * result, the fallback when no row matches, and in places the fallback or exception when the query
 * fails. The returnNullOnEmpty flag picks null or an empty collection as the no-rows result. The
 * rethrowException flag decides whether an error surfaces or becomes a default. The expected
 * values assume each new table holds rows (1, "one") and (2, "two").
 */
using syntax.DbFx.Dapper;
using Xunit;

namespace syntax.DbFx.Tests;

/// <summary>
/// Cmd by connection string and provider name: the async methods on PostgreSQL, the sync ones on
/// MariaDB.
/// </summary>
public class CmdTests
{
	/// <summary>
	/// Positional record, so its value equality lets Assert.Equal compare mapped rows by Id and
	/// Name rather than by reference.
	/// </summary>
	public record Row(int Id, string Name);

	/// <summary>
	/// Provider name passed as the last positional argument to Cmd; the PostgreSQL calls pass the
	/// literal instead.
	/// </summary>
	private const string My = "mysql";

	[Theory]
	[InlineData("postgresql")]
	[InlineData("mysql")]
	public async Task ExecuteAsync_and_QueryAsListAsync_round_trip_rows(string provider)
	{
		var table = Db.NewTable(provider);
		// Passing an array of two Row values runs the insert once per element, and the assertion
		// below expects the counts to add up to 2.
		var inserted = await Cmd.ExecuteAsync(Db.For(provider), $"INSERT INTO {table} (id, name) VALUES (@Id, @Name)",
			new[] { new Row(3, "three"), new Row(4, "four") }, provider, rethrowException: true);
		// The id > 2 filter leaves out the rows the table started with, so only the two inserted
		// rows are expected.
		var rows = await Cmd.QueryAsListAsync<Row>(Db.For(provider), $"SELECT id, name FROM {table} WHERE id > 2 ORDER BY id", null, false, provider, rethrowException: true);

		Assert.Equal(2, inserted);
		Assert.Equal(new[] { new Row(3, "three"), new Row(4, "four") }, rows);
	}

	/// <summary>
	/// With a transaction the failing second statement rolls back the first insert, leaving 0 rows
	/// with id 3; without one the first insert stays, leaving 1.
	/// </summary>
	[Theory]
	[InlineData(true, 0)]
	[InlineData(false, 1)]
	public void Execute_with_a_transaction_commits_nothing_of_a_batch_that_fails_part_way(bool useTransaction, long rowsKept)
	{
		var table = Db.NewTable(My);

		// rethrowException is not set, so the failure is expected to be swallowed and reported as
		// 0 affected rows in both cases.
		var affected = Cmd.Execute(Db.MySql, $"INSERT INTO {table} VALUES (3, 'three'); INSERT INTO no_such_table VALUES (1)", null, My, useTransaction);

		Assert.Equal(0, affected);
		// COUNT(*) is read as long because MySQL returns it as a 64-bit integer.
		Assert.Equal(rowsKept, Cmd.QueryFirstOrDefaultAsType<long>(Db.MySql, $"SELECT COUNT(*) FROM {table} WHERE id = 3", null, My, rethrowException: true));
	}

	[Fact]
	public async Task QueryFirstOrDefaultAsType_takes_the_first_row_or_default()
	{
		var pg = Db.NewTable();
		var my = Db.NewTable(My);

		Assert.Equal("one", await Cmd.QueryFirstOrDefaultAsTypeAsync<string>(Db.Postgres, $"SELECT name FROM {pg} ORDER BY id", null, "postgresql"));
		// No row has id 0, so the first-or-default result is default(string), which is null.
		Assert.Null(await Cmd.QueryFirstOrDefaultAsTypeAsync<string>(Db.Postgres, $"SELECT name FROM {pg} WHERE id = 0", null, "postgresql"));
		Assert.Equal("one", Cmd.QueryFirstOrDefaultAsType<string>(Db.MySql, $"SELECT name FROM {my} ORDER BY id", null, My));
		Assert.Null(Cmd.QueryFirstOrDefaultAsType<string>(Db.MySql, $"SELECT name FROM {my} WHERE id = 0", null, My));
	}

	[Fact]
	public async Task QuerySingleOrDefaultAsType_gives_the_fallback_for_two_rows_or_rethrows()
	{
		var pg = Db.NewTable();
		var my = Db.NewTable(My);

		Assert.Equal(2, await Cmd.QuerySingleOrDefaultAsTypeAsync<int>(Db.Postgres, $"SELECT id FROM {pg} WHERE name = @name", new { name = "two" }, "postgresql"));
		// An unfiltered query returns two rows, which breaks the single-row rule; without rethrow
		// the error becomes default(int), 0.
		Assert.Equal(0, await Cmd.QuerySingleOrDefaultAsTypeAsync<int>(Db.Postgres, $"SELECT id FROM {pg}", null, "postgresql"));
		// The same query with rethrowException: true surfaces the InvalidOperationException
		// instead.
		await Assert.ThrowsAsync<InvalidOperationException>(() => Cmd.QuerySingleOrDefaultAsTypeAsync<int>(Db.Postgres, $"SELECT id FROM {pg}", null, "postgresql", rethrowException: true));
		Assert.Equal(2, Cmd.QuerySingleOrDefaultAsType<int>(Db.MySql, $"SELECT id FROM {my} WHERE name = @name", new { name = "two" }, My));
		Assert.Equal(0, Cmd.QuerySingleOrDefaultAsType<int>(Db.MySql, $"SELECT id FROM {my}", null, My));
		Assert.Throws<InvalidOperationException>(() => Cmd.QuerySingleOrDefaultAsType<int>(Db.MySql, $"SELECT id FROM {my}", null, My, rethrowException: true));
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public async Task QueryAsDictionaryCollection_gives_a_dictionary_a_row_and_for_no_rows_null_or_empty(bool returnNullOnEmpty)
	{
		var pg = Db.NewTable();
		var my = Db.NewTable(My);
		// Each row becomes a dictionary keyed by column name, with the integer id converted to the
		// string "1" or "2" to fit the value type.
		var expected = new[] { new Dictionary<string, string> { ["id"] = "1", ["name"] = "one" }, new Dictionary<string, string> { ["id"] = "2", ["name"] = "two" } };

		Assert.Equal(expected, await Cmd.QueryAsDictionaryCollectionAsync<string, string>(Db.Postgres, $"SELECT id, name FROM {pg} ORDER BY id", null, returnNullOnEmpty, "postgresql"));
		Assert.Equal(expected, Cmd.QueryAsDictionaryCollection<string, string>(Db.MySql, $"SELECT id, name FROM {my} ORDER BY id", null, returnNullOnEmpty, My));

		var pgEmpty = await Cmd.QueryAsDictionaryCollectionAsync<string, string>(Db.Postgres, $"SELECT id FROM {pg} WHERE id = 0", null, returnNullOnEmpty, "postgresql");
		var myEmpty = Cmd.QueryAsDictionaryCollection<string, string>(Db.MySql, $"SELECT id FROM {my} WHERE id = 0", null, returnNullOnEmpty, My);
		Assert.Equal(returnNullOnEmpty, pgEmpty == null);
		Assert.Equal(returnNullOnEmpty, myEmpty == null);
		// Coalescing to a new empty collection lets one assertion cover both the null and the
		// empty outcome.
		Assert.Empty(pgEmpty ?? new());
		Assert.Empty(myEmpty ?? new());
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public async Task QueryFirstOrDefaultAsDictionary_gives_the_first_row_and_for_no_rows_null_or_empty(bool returnNullOnEmpty)
	{
		var pg = Db.NewTable();
		var my = Db.NewTable(My);
		var first = new Dictionary<string, string> { ["id"] = "1", ["name"] = "one" };
		// For no rows the method returns null or an empty dictionary, chosen by returnNullOnEmpty.
		var none = returnNullOnEmpty ? null : new Dictionary<string, string>();

		Assert.Equal(first, await Cmd.QueryFirstOrDefaultAsDictionaryAsync<string, string>(Db.Postgres, $"SELECT id, name FROM {pg} ORDER BY id", null, returnNullOnEmpty, "postgresql"));
		Assert.Equal(first, Cmd.QueryFirstOrDefaultAsDictionary<string, string>(Db.MySql, $"SELECT id, name FROM {my} ORDER BY id", null, returnNullOnEmpty, My));
		Assert.Equal(none, await Cmd.QueryFirstOrDefaultAsDictionaryAsync<string, string>(Db.Postgres, $"SELECT id FROM {pg} WHERE id = 0", null, returnNullOnEmpty, "postgresql"));
		Assert.Equal(none, Cmd.QueryFirstOrDefaultAsDictionary<string, string>(Db.MySql, $"SELECT id FROM {my} WHERE id = 0", null, returnNullOnEmpty, My));
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public async Task QueryKeyValueAsDictionary_reads_key_and_val_columns_or_gives_the_fallback_for_no_rows_or_a_failure(bool returnNullOnEmpty)
	{
		var pg = Db.NewTable();
		var my = Db.NewTable(My);
		var expected = new Dictionary<string, int> { ["one"] = 1, ["two"] = 2 };
		var fallback = returnNullOnEmpty ? null : new Dictionary<string, int>();

		Assert.Equal(expected, await Cmd.QueryKeyValueAsDictionaryAsync<string, int>(Db.Postgres, $"SELECT name AS key, id AS val FROM {pg}", null, returnNullOnEmpty, "postgresql"));
		// MySQL needs backticks around key because KEY is a reserved word there.
		Assert.Equal(expected, Cmd.QueryKeyValueAsDictionary<string, int>(Db.MySql, $"SELECT name AS `key`, id AS val FROM {my}", null, returnNullOnEmpty, My));
		// Without the key and val aliases the mapping fails, and the test expects the same
		// fallback as for no rows rather than an exception.
		Assert.Equal(fallback, await Cmd.QueryKeyValueAsDictionaryAsync<string, int>(Db.Postgres, $"SELECT name, id FROM {pg}", null, returnNullOnEmpty, "postgresql"));
		Assert.Equal(fallback, Cmd.QueryKeyValueAsDictionary<string, int>(Db.MySql, $"SELECT name, id FROM {my}", null, returnNullOnEmpty, My));
		Assert.Equal(fallback, await Cmd.QueryKeyValueAsDictionaryAsync<string, int>(Db.Postgres, $"SELECT name AS key, id AS val FROM {pg} WHERE id = 0", null, returnNullOnEmpty, "postgresql"));
		Assert.Equal(fallback, Cmd.QueryKeyValueAsDictionary<string, int>(Db.MySql, $"SELECT name AS `key`, id AS val FROM {my} WHERE id = 0", null, returnNullOnEmpty, My));
	}

	[Fact]
	public async Task QueryAsList_maps_rows_and_gives_null_for_no_rows_when_asked()
	{
		var pg = Db.NewTable();
		var my = Db.NewTable(My);

		Assert.Equal(new[] { new Row(1, "one"), new Row(2, "two") }, Cmd.QueryAsList<Row>(Db.MySql, $"SELECT id, name FROM {my} ORDER BY id", null, false, My));
		Assert.Null(Cmd.QueryAsList<Row>(Db.MySql, $"SELECT id, name FROM {my} WHERE id = 0", null, true, My));
		Assert.Null(await Cmd.QueryAsListAsync<Row>(Db.Postgres, $"SELECT id, name FROM {pg} WHERE id = 0", null, true, "postgresql"));
		// With returnNullOnEmpty false the result is an empty list, not null; the null-forgiving
		// operator only silences the nullable warning.
		Assert.Empty(Cmd.QueryAsList<Row>(Db.MySql, $"SELECT id, name FROM {my} WHERE id = 0", null, false, My)!);
	}
}
