using syntax.FxDependencies;

namespace syntax.DbFx.Logging;

public enum LogTarget
{
	None,
}

/// <summary>
/// The SQL details of a failed query, pushed into the log context by Connection.HandleException.
/// Server and database are read from the connection string, so the connection string itself is
/// not kept.
/// </summary>
public class SqlConnectionLogProperties
{
	public string LogName { get; }
	public LogTarget LogTarget { get; }
	public string SqlQuery { get; }
	public object Parameters { get; }
	public string SqlServer { get; }
	public string SqlDatabase { get; }

	public SqlConnectionLogProperties(string logName, LogTarget logTarget, string sqlQuery, object parameters, string sqlConnectionString)
	{
		LogName = logName;
		LogTarget = logTarget;
		SqlQuery = sqlQuery;
		Parameters = parameters;
		// PostgreSQL names the server Host.
		SqlServer = ConnectionStringProperties.GetPropertyValueFromConnectionString(sqlConnectionString, "Server").AsNullIfEmptyString()
			?? ConnectionStringProperties.GetPropertyValueFromConnectionString(sqlConnectionString, "Host");
		SqlDatabase = ConnectionStringProperties.GetPropertyValueFromConnectionString(sqlConnectionString, "Database");
	}
}
