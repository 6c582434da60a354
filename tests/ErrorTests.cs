/*
 * Checks how database exceptions are turned into text and how HandleException logs a failure
 * through the static Serilog logger, rethrows it, or returns a fallback value. A private sink
 * collects the emitted events so the test can read the structured properties of the single error
 * entry.
 */
using Microsoft.Data.SqlClient;
using MySql.Data.MySqlClient;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace syntax.DbFx.Tests;

/// <summary>Formatting database errors and logging failures with Serilog.</summary>
public class ErrorTests
{
	private class Sink : ILogEventSink
	{
		public readonly List<LogEvent> Events = new();

		public void Emit(LogEvent logEvent) => Events.Add(logEvent);
	}

	[Fact]
	public void ExtractDbErrorsFromException_lists_SqlException_errors_and_gives_other_messages()
	{
		// Port 1 with a two-second timeout makes Open fail quickly with a real SqlException to
		// format.
		using var conn = Connection.CreateDbConnection("sqlclient", "Server=tcp:localhost,1;Connect Timeout=2;Encrypt=false");
		var sqlException = Assert.Throws<SqlException>(() => conn.Open());

		var sqlErrors = Connection.ExtractDbErrorsFromException(sqlException, out var isSqlException, out var dbType);
		var other = Connection.ExtractDbErrorsFromException(new InvalidOperationException("not a database error"), out var otherIsSqlException, out var otherDbType);

		Assert.Equal((true, "MSSQL"), (isSqlException, dbType));
		Assert.Contains("MSSQL error index #0", sqlErrors);
		// Any other exception gives its message, trimmed of trailing whitespace here, plus false
		// and an empty type.
		Assert.Equal(("not a database error", false, ""), (other.TrimEnd(), otherIsSqlException, otherDbType));
	}

	[Fact]
	public void HandleException_rethrows_when_asked()
	{
		var exception = new InvalidOperationException("failed");

		Assert.Same(exception, Assert.Throws<InvalidOperationException>(() => exception.HandleException<List<int>>(Db.Postgres, "SELECT 1", null, rethrowException: true)));
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void HandleException_logs_server_database_and_short_query_then_gives_default_or_new(bool returnNullOnEmpty)
	{
		var sink = new Sink();
		Log.Logger = new LoggerConfiguration().Enrich.FromLogContext().WriteTo.Sink(sink).CreateLogger();
		var sql = "SELECT id,\n       name FROM a_table_with_a_rather_long_name WHERE id = @id";
		using var conn = new MySqlConnection(Db.MySql);

		// The PostgreSQL string names its server Host, the MySQL string Server.
		var result = returnNullOnEmpty
			? new InvalidOperationException("failed").HandleException<List<int>>(Db.Postgres, sql, new { id = 1 }, true, false, "check the table")
			: new InvalidOperationException("failed").HandleException<List<int>>(conn, sql, new { id = 1 }, false, false, "check the table");

		// With returnNullOnEmpty the fallback is null; otherwise it is a new empty List<int>. Both
		// cases log exactly one Error event.
		Assert.Equal(returnNullOnEmpty, result == null);
		Assert.Empty(result ?? new());
		var logged = Assert.Single(sink.Events);
		Assert.Equal(LogEventLevel.Error, logged.Level);
		string Property(string name) => (string)((ScalarValue)logged.Properties[name]).Value;
		// DB joins server and database with a backslash for both connection forms. SqlQueryShort
		// collapses the line break and run of spaces and cuts the text with "...", while the full
		// query stays in LogProperties.
		Assert.Equal(("localhost\\dbfx", "SELECT id, name FROM a_table_with_a_rather_...", ". Hint: check the table"),
			(Property("DB"), Property("SqlQueryShort"), Property("Reason")));
		Assert.Contains(sql, logged.Properties["LogProperties"].ToString());
	}
}
