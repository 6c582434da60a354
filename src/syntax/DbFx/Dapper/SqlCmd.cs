/*
 * Runs SQL through Dapper on an open connection and reshapes the results into counts, single
 * records, typed lists, lists of column-name dictionaries or key/value maps. Every operation has
 * two overloads. The first works on a caller-owned connection and optional transaction, calls
 * TryOpenConnection, runs the query and sends any exception to Connection.HandleException along
 * with the SQL and parameters. The second takes a connection from a data-source registry by name,
 * delegates to the first, then closes and disposes that connection. The dictionary-shaped
 * single-row helpers reuse QueryAsDictionaryListAsync, so its conversion rules apply to them as
 * well.
 */
using System.Data;
using System.Data.Common;
using Dapper;

namespace syntax.DbFx.Dapper;
public static class SqlCmd
{
	/// <summary>
	/// Returns the affected-row count from Dapper; a transaction passed in must belong to conn, as
	/// ADO.NET requires. On failure, the value returned by Connection.HandleException becomes the
	/// result, and rethrowException is forwarded to it.
	/// </summary>
	public static async Task<int> ExecuteAsync(IDbConnection conn, string sqlString, object param, IDbTransaction transaction = null, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		try
		{
			conn?.TryOpenConnection();
			return await conn.ExecuteAsync(sqlString, param, transaction, commandTimeout, commandType);
		}
		catch (Exception ex)
		{
			return Connection.HandleException<int>(ex, conn, sqlString, param, rethrowException: rethrowException);
		}
	}
	/// <summary>
	/// An empty name is passed as null, so an empty string and null select the source in the same
	/// way. The using declaration disposes the connection even when the inner call throws before
	/// Close. No transaction parameter is offered because the connection never leaves this method.
	/// </summary>
	public static async Task<int> ExecuteAsync(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sqlString, object param, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		using DbConnection conn = await dataSourceRegistry.OpenConnectionAsync(string.IsNullOrEmpty(dataSourceName) ? null : dataSourceName);
		int recordsAffected = await SqlCmd.ExecuteAsync(conn, sqlString, param, rethrowException: rethrowException, commandTimeout: commandTimeout, commandType: commandType);
		conn.Close();
		return recordsAffected;
	}



	/// <summary>
	/// Dapper gives the first row mapped to T when several rows come back, and default(T) when none
	/// do.
	/// </summary>
	public static async Task<T> QueryFirstOrDefaultAsync<T>(IDbConnection conn, string sqlString, object param, IDbTransaction transaction = null, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		try
		{
			conn?.TryOpenConnection();
			return await conn.QueryFirstOrDefaultAsync<T>(sqlString, param, transaction, commandTimeout, commandType);
		}
		catch (Exception ex)
		{
			return Connection.HandleException<T>(ex, conn, sqlString, param, rethrowException: rethrowException);
		}
	}
	/// <summary>
	/// Same open, delegate, close pattern as the registry ExecuteAsync overload.
	/// </summary>
	public static async Task<T> QueryFirstOrDefaultAsync<T>(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sqlString, object param, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		using DbConnection conn = await dataSourceRegistry.OpenConnectionAsync(string.IsNullOrEmpty(dataSourceName) ? null : dataSourceName);
		T result = await SqlCmd.QueryFirstOrDefaultAsync<T>(conn, sqlString, param, rethrowException: rethrowException, commandTimeout: commandTimeout, commandType: commandType);
		conn.Close();
		return result;
	}



	/// <summary>
	/// Dapper throws InvalidOperationException when more than one row comes back; here that
	/// exception goes to Connection.HandleException like any other failure.
	/// </summary>
	public static async Task<T> QuerySingleOrDefaultAsync<T>(IDbConnection conn, string sqlString, object param, IDbTransaction transaction = null, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		try
		{
			conn?.TryOpenConnection();
			return await conn.QuerySingleOrDefaultAsync<T>(sqlString, param, transaction, commandTimeout, commandType);
		}
		catch (Exception ex)
		{
			return Connection.HandleException<T>(ex, conn, sqlString, param, rethrowException: rethrowException);
		}
	}
	/// <summary>
	/// Same open, delegate, close pattern as the registry ExecuteAsync overload.
	/// </summary>
	public static async Task<T> QuerySingleOrDefaultAsync<T>(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sqlString, object param, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		using DbConnection conn = await dataSourceRegistry.OpenConnectionAsync(string.IsNullOrEmpty(dataSourceName) ? null : dataSourceName);
		T result = await SqlCmd.QuerySingleOrDefaultAsync<T>(conn, sqlString, param, rethrowException: rethrowException, commandTimeout: commandTimeout, commandType: commandType);
		conn.Close();
		return result;
	}


	/// <summary>
	/// Each row's column names and values are converted with Convert.ChangeType. For example, with
	/// string, string, the row id=5, name="a" becomes {"id":"5","name":"a"}. A conversion failure,
	/// such as a null value with a value-type TValue, goes to Connection.HandleException.
	/// </summary>
	public static async Task<List<Dictionary<TKey, TValue>>> QueryAsDictionaryListAsync<TKey, TValue>(IDbConnection conn, string sqlString, object param, bool returnNullOnEmpty, IDbTransaction transaction = null, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		try
		{
			// Dapper: query to List<dynamic>. Dapper dynamic is a map/dictionary. Force it to Dictionary<TKey, TValue>
			conn?.TryOpenConnection();
			List<Dictionary<TKey, TValue>> resultList = new();
			(await conn.QueryAsync(sqlString, param, transaction, commandTimeout, commandType)).ToList().ForEach(row => resultList.Add((row as IDictionary<string, object>).ToDictionary(kv => (TKey)Convert.ChangeType(kv.Key, typeof(TKey)), kv => (TValue)Convert.ChangeType(kv.Value, typeof(TValue)))));

			// With rows, the list is returned as is. With no rows, returnNullOnEmpty picks between
			// null and the empty list.
			return resultList.Any() ? resultList : (returnNullOnEmpty ? null : resultList);
		}
		catch (Exception ex)
		{
			return Connection.HandleException<List<Dictionary<TKey, TValue>>>(ex, conn, sqlString, param, rethrowException: rethrowException);
		}
	}
	/// <summary>
	/// Same open, delegate, close pattern as the other registry overloads.
	/// </summary>
	public static async Task<List<Dictionary<TKey, TValue>>> QueryAsDictionaryListAsync<TKey, TValue>(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sqlString, object param, bool returnNullOnEmpty, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		using DbConnection conn = await dataSourceRegistry.OpenConnectionAsync(string.IsNullOrEmpty(dataSourceName) ? null : dataSourceName);
		List<Dictionary<TKey, TValue>> result = await SqlCmd.QueryAsDictionaryListAsync<TKey, TValue>(conn, sqlString, param, returnNullOnEmpty, rethrowException: rethrowException, commandTimeout: commandTimeout, commandType: commandType);
		conn.Close();
		return result;
	}


	/// <summary>
	/// Passes false for returnNullOnEmpty, so the list call yields an empty list rather than null
	/// when there are no rows; returnNullOnEmpty then picks null or an empty dictionary.
	/// </summary>
	public static async Task<Dictionary<TKey, TValue>> QueryFirstOrDefaultAsDictionaryAsync<TKey, TValue>(IDbConnection conn, string sqlString, object param, bool returnNullOnEmpty, IDbTransaction transaction = null, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		try
		{
			// Dapper: query to List<dynamic>. Dapper dynamic is a map/dictionary. Force it to Dictionary<TKey, TValue>
			conn?.TryOpenConnection();
			List<Dictionary<TKey, TValue>> resultList = await SqlCmd.QueryAsDictionaryListAsync<TKey, TValue>(conn, sqlString, param, false, transaction, rethrowException, commandTimeout, commandType);
			// No rows gives a null first element. A three-row result yields only the first row's
			// dictionary.
			var firstOrDefault = resultList?.FirstOrDefault();
			// With no row, or a first row without columns, returnNullOnEmpty picks null or empty.
			return firstOrDefault is not null && firstOrDefault.Any() ? firstOrDefault : (returnNullOnEmpty ? null : new Dictionary<TKey, TValue>());
		}
		catch (Exception ex)
		{
			return Connection.HandleException<Dictionary<TKey, TValue>>(ex, conn, sqlString, param, rethrowException: rethrowException);
		}
	}
	/// <summary>
	/// Same open, delegate, close pattern as the other registry overloads.
	/// </summary>
	public static async Task<Dictionary<TKey, TValue>> QueryFirstOrDefaultAsDictionaryAsync<TKey, TValue>(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sqlString, object param, bool returnNullOnEmpty, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		using DbConnection conn = await dataSourceRegistry.OpenConnectionAsync(string.IsNullOrEmpty(dataSourceName) ? null : dataSourceName);
		Dictionary<TKey, TValue> result = await SqlCmd.QueryFirstOrDefaultAsDictionaryAsync<TKey, TValue>(conn, sqlString, param, returnNullOnEmpty, rethrowException: rethrowException, commandTimeout: commandTimeout, commandType: commandType);
		conn.Close();
		return result;
	}


	/// <summary>
	/// result starts as null, and that null is what comes back when the more-than-one-row error is
	/// swallowed. No row gives null or an empty dictionary, as returnNullOnEmpty says.
	/// </summary>
	public static async Task<Dictionary<TKey, TValue>> QuerySingleOrDefaultAsDictionaryAsync<TKey, TValue>(IDbConnection conn, string sqlString, object param, bool returnNullOnEmpty, IDbTransaction transaction = null, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		Dictionary<TKey, TValue> result = null;
		try
		{
			// Dapper: query to List<dynamic>. Dapper dynamic is a map/dictionary. Force it to Dictionary<TKey, TValue>
			conn?.TryOpenConnection();
			List<Dictionary<TKey, TValue>> resultList = await SqlCmd.QueryAsDictionaryListAsync<TKey, TValue>(conn, sqlString, param, false, transaction, rethrowException, commandTimeout, commandType);
			
			// Checked after reading every row. A two-row result throws here, even though the list
			// call itself succeeded.
			if (resultList is not null && resultList.Count > 1)
				throw new InvalidOperationException($"SingleOrDefault SQL query returned more than one row (rows returned: {resultList.Count}). Use FirstOrDefault query if more than one row expected.");
			
			var firstOrDefault = resultList?.FirstOrDefault();
			result = firstOrDefault is not null && firstOrDefault.Any() ? firstOrDefault : (returnNullOnEmpty ? null : new Dictionary<TKey, TValue>());
		}
		catch (InvalidOperationException)
		{
			if (rethrowException)
				throw;
		}
		catch (Exception ex)
		{
			return Connection.HandleException<Dictionary<TKey, TValue>>(ex, conn, sqlString, param, rethrowException: rethrowException);
		}
		return result;
	}
	/// <summary>
	/// Same open, delegate, close pattern as the other registry overloads.
	/// </summary>
	public static async Task<Dictionary<TKey, TValue>> QuerySingleOrDefaultAsDictionaryAsync<TKey, TValue>(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sqlString, object param, bool returnNullOnEmpty, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		using DbConnection conn = await dataSourceRegistry.OpenConnectionAsync(string.IsNullOrEmpty(dataSourceName) ? null : dataSourceName);
		Dictionary<TKey, TValue> result = await SqlCmd.QuerySingleOrDefaultAsDictionaryAsync<TKey, TValue>(conn, sqlString, param, returnNullOnEmpty, rethrowException: rethrowException, commandTimeout: commandTimeout, commandType: commandType);
		conn.Close();
		return result;
	}



	/// <summary>
	/// Each row must expose columns named exactly "key" and "val"; any other columns are ignored.
	/// </summary>
	public static async Task<Dictionary<TKey, TValue>> QueryKeyValueAsDictionaryAsync<TKey, TValue>(IDbConnection conn, string sqlString, object param, bool returnNullOnEmpty, IDbTransaction transaction = null, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		try
		{
			// Dapper: query to List<dynamic>. Dapper dynamic is a map/dictionary. Force it to Dictionary<TKey, TValue>. Constraint to 2 columns (table)
			conn?.TryOpenConnection();
			Dictionary<TKey, TValue> resultDict = new();
			(await conn.QueryAsync(sqlString, param, transaction, commandTimeout, commandType)).ToList().ForEach(row => resultDict.Add((TKey)Convert.ChangeType((row as IDictionary<string, object>)["key"], typeof(TKey)), (TValue)Convert.ChangeType((row as IDictionary<string, object>)["val"], typeof(TValue))));
			return resultDict.Any() ? resultDict : (returnNullOnEmpty ? null : new Dictionary<TKey, TValue>());
		}
		catch (Exception ex)
		{
			return Connection.HandleException<Dictionary<TKey, TValue>>(ex, conn, sqlString, param, rethrowException: rethrowException);
		}
	}
	/// <summary>
	/// Same open, delegate, close pattern as the other registry overloads.
	/// </summary>
	public static async Task<Dictionary<TKey, TValue>> QueryKeyValueAsDictionaryAsync<TKey, TValue>(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sqlString, object param, bool returnNullOnEmpty, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		using DbConnection conn = await dataSourceRegistry.OpenConnectionAsync(string.IsNullOrEmpty(dataSourceName) ? null : dataSourceName);
		Dictionary<TKey, TValue> result = await SqlCmd.QueryKeyValueAsDictionaryAsync<TKey, TValue>(conn, sqlString, param, returnNullOnEmpty, rethrowException: rethrowException, commandTimeout: commandTimeout, commandType: commandType);
		conn.Close();
		return result;
	}
	


	/// <summary>
	/// Each row is mapped to T by Dapper, and ToList copies the rows into a List before the method
	/// returns.
	/// </summary>
	public static async Task<List<T>> QueryAsListAsync<T>(IDbConnection conn, string sqlString, object param, bool returnNullOnEmpty, IDbTransaction transaction = null, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		try
		{
			conn?.TryOpenConnection();
			var resultList = (await conn.QueryAsync<T>(sqlString, param, transaction, commandTimeout, commandType)).ToList();
			return resultList.Any() ? resultList : (returnNullOnEmpty ? null : new List<T>());
		}
		catch (Exception ex)
		{
			return Connection.HandleException<List<T>>(ex, conn, sqlString, param, rethrowException: rethrowException);
		}
	}
	/// <summary>
	/// The using declaration disposes the connection when this method returns, and the list is
	/// already filled by then.
	/// </summary>
	public static async Task<List<T>> QueryAsListAsync<T>(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sqlString, object param, bool returnNullOnEmpty, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		using DbConnection conn = await dataSourceRegistry.OpenConnectionAsync(string.IsNullOrEmpty(dataSourceName) ? null : dataSourceName);
		return await SqlCmd.QueryAsListAsync<T>(conn, sqlString, param, returnNullOnEmpty, rethrowException: rethrowException, commandTimeout: commandTimeout, commandType: commandType);
	}


	/// <summary>
	/// Dapper's QueryAsync buffers by default, and no flag here changes that, so the sequence is
	/// complete before it is returned.
	/// </summary>
	public static async Task<IEnumerable<T>> QueryAsIEnumerableAsync<T>(IDbConnection conn, string sqlString, object param, bool returnNullOnEmpty, IDbTransaction transaction = null, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		try
		{
			conn?.TryOpenConnection();
			var resultList = await conn.QueryAsync<T>(sqlString, param, transaction, commandTimeout, commandType);
			return resultList.Any() ? resultList : (returnNullOnEmpty ? null : Enumerable.Empty<T>());
		}
		catch (Exception ex)
		{
			// Connection.HandleException is asked for a List<T>, which is returned through the
			// IEnumerable<T> result type.
			return Connection.HandleException<List<T>>(ex, conn, sqlString, param, rethrowException: rethrowException);
		}
	}
	/// <summary>
	/// The buffered sequence can still be read after the using declaration disposes the connection
	/// when this method returns.
	/// </summary>
	public static async Task<IEnumerable<T>> QueryAsIEnumerableAsync<T>(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sqlString, object param, bool returnNullOnEmpty, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
	{
		using DbConnection conn = await dataSourceRegistry.OpenConnectionAsync(string.IsNullOrEmpty(dataSourceName) ? null : dataSourceName);
		return await SqlCmd.QueryAsIEnumerableAsync<T>(conn, sqlString, param, returnNullOnEmpty, rethrowException: rethrowException, commandTimeout: commandTimeout, commandType: commandType);
	}
}
