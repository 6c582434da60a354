/*
 * Checks the helpers that write parameter values straight into SQL text and the one that builds
 * SQL Server parameters from a value, an empty-value rule and a size. Inlining is tested for
 * SqlParameter lists and for Dapper parameters, and under a German culture to pin
 * culture-independent formats.
 */
using System.Globalization;
using Dapper;
using Microsoft.Data.SqlClient;
using Xunit;

namespace syntax.DbFx.Tests;

/// <summary>Inlining parameters into SQL and building SQL Server parameters.</summary>
public class UtilsTests
{
	/// <summary>
	/// For MSSQL a string becomes an N'' literal with its quote doubled, booleans become 1 and 0,
	/// DBNull becomes NULL and bytes become hex; for PostgreSQL the text is left unchanged.
	/// </summary>
	[Theory]
	[InlineData(DatabaseProvider.MSSQL, "SELECT N'O''Brien', 1, 0, NULL, 5, 6, 0x0102")]
	[InlineData(DatabaseProvider.PostgreSql, "SELECT @Name, @Yes, @No, @Missing, @Id, @Ids, @Data")]
	public void InsertSqlParametersIntoSqlQuery_inlines_SQL_Server_parameters_only(DatabaseProvider provider, string expected)
	{
		var parameters = new List<object>
		{
			new SqlParameter("@Name", "O'Brien"), new SqlParameter("@Yes", true), new SqlParameter("@No", false),
			new SqlParameter("@Missing", DBNull.Value), new SqlParameter("@Id", 5), new SqlParameter("@Ids", 6),
			new SqlParameter("@Data", new byte[] { 1, 2 }),
		};

		Assert.Equal(expected, Utils.InsertSqlParametersIntoSqlQuery("SELECT @Name, @Yes, @No, @Missing, @Id, @Ids, @Data", parameters, provider));
	}

	[Fact]
	public void Inlined_numbers_and_dates_do_not_follow_a_day_first_comma_decimal_culture()
	{
		var culture = CultureInfo.CurrentCulture;
		// de-DE writes 1,5 and puts the day first, so it shows whether output follows the current
		// culture; the finally block restores the culture for later tests.
		CultureInfo.CurrentCulture = new CultureInfo("de-DE");
		try
		{
			var parameters = new List<object> { new SqlParameter("@At", new DateTime(2024, 3, 5, 14, 7, 9)), new SqlParameter("@Price", 1.5m) };

			// The date is written quoted as year, month, day and then the time with milliseconds,
			// as in 20240305 14:07:09.000.
			Assert.Equal("'20240305 14:07:09.000', 1.5", Utils.InsertSqlParametersIntoSqlQuery("@At, @Price", parameters, DatabaseProvider.MSSQL));
			Assert.Equal("1.5", Utils.InsertDapperDynamicParametersIntoSqlQuery("@Price", new DynamicParameters(new Dictionary<string, object> { ["Price"] = 1.5m }), DatabaseProvider.MSSQL));
		}
		finally
		{
			CultureInfo.CurrentCulture = culture;
		}
	}

	[Fact]
	public void InsertDapperDynamicParametersIntoSqlQuery_inlines_lists_strings_dates_binary_and_object_properties()
	{
		var parameters = new DynamicParameters();
		parameters.Add("Id", 7);
		parameters.Add("IdList", new List<int> { 1, 2 });
		parameters.Add("None", new List<int>());
		parameters.Add("Name", "O'Brien");
		parameters.Add("At", new DateTime(2024, 3, 5, 14, 7, 9, 250));
		parameters.Add("Data", new byte[] { 1, 2 });

		// A list becomes a parenthesized, comma-separated list and an empty list becomes NULL;
		// milliseconds are kept, giving .250.
		Assert.Equal("WHERE id = 7 OR id IN (1, 2) OR id IN NULL AND name = N'O''Brien' AND at = '20240305 14:07:09.250' AND data = 0x0102",
			Utils.InsertDapperDynamicParametersIntoSqlQuery("WHERE id = @Id OR id IN @IdList OR id IN @None AND name = @Name AND at = @At AND data = @Data", parameters, DatabaseProvider.MSSQL));
		// An anonymous object works as well, with its properties read as parameters.
		Assert.Equal("WHERE id = 7 AND name = N'x'", Utils.InsertDapperDynamicParametersIntoSqlQuery("WHERE id = @Id AND name = @Name", new { Id = 7, Name = "x" }, DatabaseProvider.MSSQL));
	}

	/// <summary>
	/// NullOnNull turns null and empty into DBNull but keeps a single space, with size 1;
	/// NullOnNullOrWhitespace also nulls the space. None with no size gives int.MaxValue, and for
	/// PostgreSQL no parameter is built.
	/// </summary>
	[Theory]
	[InlineData(EmptyValueHandling.NullOnNull, "", null, true, 0)]
	[InlineData(EmptyValueHandling.NullOnNull, null, null, true, 0)]
	[InlineData(EmptyValueHandling.NullOnNull, " ", null, false, 1)]
	[InlineData(EmptyValueHandling.NullOnNullOrWhitespace, " ", null, true, 0)]
	[InlineData(EmptyValueHandling.None, "", 50, false, 50)]
	[InlineData(EmptyValueHandling.None, "", null, false, int.MaxValue)]
	public void GenerateQueryParameter_applies_empty_value_handling_and_size(EmptyValueHandling handling, string? value, int? size, bool isDbNull, int expectedSize)
	{
		var parameter = Utils.GenerateQueryParameter("@p", value, handling, size, DatabaseProvider.MSSQL);

		Assert.Equal((isDbNull, expectedSize), (parameter.Value == DBNull.Value, parameter.Size));
		Assert.Null(Utils.GenerateQueryParameter("@p", value, handling, size, DatabaseProvider.PostgreSql));
	}
}
