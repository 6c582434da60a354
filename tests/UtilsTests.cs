using Dapper;
using Microsoft.Data.SqlClient;
using Xunit;

namespace syntax.DbFx.Tests;

/// <summary>Inlining parameters into SQL and building SQL Server parameters.</summary>
public class UtilsTests
{
	[Theory]
	[InlineData(DatabaseProvider.MSSQL, "SELECT N'O''Brien', 1, 0, NULL, 5")]
	[InlineData(DatabaseProvider.PostgreSql, "SELECT @Name, @Yes, @No, @Missing, @Id")]
	public void InsertSqlParametersIntoSqlQuery_inlines_SQL_Server_parameters_only(DatabaseProvider provider, string expected)
	{
		var parameters = new List<object>
		{
			new SqlParameter("@Name", "O'Brien"), new SqlParameter("@Yes", true), new SqlParameter("@No", false),
			new SqlParameter("@Missing", DBNull.Value), new SqlParameter("@Id", 5),
		};

		Assert.Equal(expected, Utils.InsertSqlParametersIntoSqlQuery("SELECT @Name, @Yes, @No, @Missing, @Id", parameters, provider));
	}

	[Fact]
	public void InsertDapperDynamicParametersIntoSqlQuery_inlines_lists_strings_and_dates()
	{
		var parameters = new DynamicParameters();
		parameters.Add("Id", 7);
		parameters.Add("IdList", new List<int> { 1, 2 });
		parameters.Add("None", new List<int>());
		parameters.Add("Name", "O'Brien");
		parameters.Add("At", new DateTime(2024, 3, 5, 14, 7, 9));

		Assert.Equal("WHERE id = 7 OR id IN (1, 2) OR id IN NULL AND name = N'O''Brien' AND at = '20240305 14:07:09'",
			Utils.InsertDapperDynamicParametersIntoSqlQuery("WHERE id = @Id OR id IN @IdList OR id IN @None AND name = @Name AND at = @At", parameters, DatabaseProvider.MSSQL));
	}

	[Theory]
	[InlineData(EmptyValueHandling.NullOnNull, "", null, true, 0)]
	[InlineData(EmptyValueHandling.NullOnNull, " ", null, false, 1)]
	[InlineData(EmptyValueHandling.NullOnNullOrWhitespace, " ", null, true, 0)]
	[InlineData(EmptyValueHandling.None, "", 50, false, 50)]
	[InlineData(EmptyValueHandling.None, "", null, false, int.MaxValue)]
	public void GenerateQueryParameter_applies_empty_value_handling_and_size(EmptyValueHandling handling, string value, int? size, bool isDbNull, int expectedSize)
	{
		var parameter = Utils.GenerateQueryParameter("@p", value, handling, size, DatabaseProvider.MSSQL);

		Assert.Equal((isDbNull, expectedSize), (parameter.Value == DBNull.Value, parameter.Size));
		Assert.Null(Utils.GenerateQueryParameter("@p", value, handling, size, DatabaseProvider.PostgreSql));
	}
}
