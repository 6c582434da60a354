/*
 * Wraps Dapper's async execute and query calls in extension methods on IDbConnection, with a
 * matching static overload of each that works from a named data source registry. A connection
 * overload opens the connection if it is not null, runs one Dapper call and passes any exception
 * to Connection.HandleException together with the caller's rethrowException flag.
 * HandleException's return value then becomes the result. A registry overload opens a connection,
 * calls the connection overload of the same name without a transaction, closes the connection and
 * disposes it at the end of its using block. The dictionary variants turn each row's column names
 * and values into TKey and TValue with Convert.ChangeType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading.Tasks;
using System.Data.Common;
using Dapper;

namespace syntax.DbFx.Dapper
{
    /// <summary>
    /// Perform ADO.net actions as wrappers on generic Dapper helper methods
    /// </summary>
    public static class SqlCmd
    {
        #region ExecuteAsync

        /// <summary>
        /// Runs a non-query command and returns Dapper's affected-row count. A null commandType
        /// leaves the choice of command type to Dapper.
        /// </summary>
        public static async Task<int> ExecuteAsync( this IDbConnection conn, string sqlString, object param, IDbTransaction transaction = null, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            int result;

            try
            {
                // The null-conditional call skips opening when conn is null, but the following
                // Dapper call still receives conn as it is.
                conn?.TryOpenConnection();

                result = await conn.ExecuteAsync(sqlString, param, transaction, commandTimeout, commandType);
            }
            catch (Exception e)
            {
                // The result of HandleException is returned in place of the count, so whether the
                // caller sees an exception or a value is decided by HandleException and
                // rethrowException.
                return Connection.HandleException<int>(e, conn, sqlString, param, false, rethrowException, string.Empty);
            }

            return result;
        }

        /// <summary>
        /// No transaction can be passed, because the connection is created here and exists only for
        /// this call.
        /// </summary>
        public static async Task<int> ExecuteAsync(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sqlString, object param, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            // A null name and an empty name both reach the registry as null.
            using(var conn = await dataSourceRegistry.OpenConnectionAsync(string.IsNullOrEmpty(dataSourceName) ? null : dataSourceName))
            {
                // Failures are already routed through HandleException inside the connection
                // overload. If it rethrows, the using block still disposes the connection.
                int result = await conn.ExecuteAsync(sqlString, param, rethrowException: rethrowException, commandTimeout: commandTimeout, commandType: commandType);
                // Closes explicitly before the using block disposes the connection.
                conn.Close();
                return result;
            }

        }
        #endregion


        #region QueryFirstOrDefaultAsync
        /// <summary>
        /// Returns the first row mapped to T. No rows gives default(T), which is null for reference
        /// types and zero-like for value types.
        /// </summary>
        public static async Task<T> QueryFirstOrDefaultAsync<T>(this IDbConnection conn, string sqlString, object param, IDbTransaction transaction = null, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            T result;

            try
            {
                conn?.TryOpenConnection();

                result = await conn.QueryFirstOrDefaultAsync<T>(sqlString, param, transaction, commandTimeout, commandType);
            }
            catch (Exception e)
            {
                return Connection.HandleException<T>(e, conn, sqlString, param, false, rethrowException, string.Empty);
            }

            return result;

        }

        public static async Task<T> QueryFirstOrDefaultAsync<T>(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sqlString, object param, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            using (var conn = await dataSourceRegistry.OpenConnectionAsync(string.IsNullOrEmpty(dataSourceName) ? null : dataSourceName))
            {
                T result = await conn.QueryFirstOrDefaultAsync<T>(sqlString, param, rethrowException: rethrowException, commandTimeout: commandTimeout, commandType: commandType);
                conn.Close();
                return result;
            }
        }
        #endregion

        #region QuerySingleOrDefaultAsync
        /// <summary>
        /// Like QueryFirstOrDefaultAsync, but Dapper requires at most one row here.
        /// </summary>
        public static async Task<T> QuerySingleOrDefaultAsync<T>(this IDbConnection conn, string sqlString, object param, IDbTransaction transaction = null, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            T result;
            try
            {
                conn?.TryOpenConnection();

                // When the query returns more than one row, Dapper throws. That exception lands in
                // the catch below and is handled by HandleException like any other.
                result = await conn.QuerySingleOrDefaultAsync<T>(sqlString, param, transaction, commandTimeout, commandType);
            }
            catch (Exception e)
            {
                return Connection.HandleException<T>(e, conn, sqlString, param, false, rethrowException, string.Empty);
            }

            return result;
        }

        public static async Task<T> QuerySingleOrDefaultAsync<T>(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sqlString, object param, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            using (var conn = await dataSourceRegistry.OpenConnectionAsync(string.IsNullOrEmpty(dataSourceName) ? null : dataSourceName))
            {
                T result = await conn.QuerySingleOrDefaultAsync<T>(sqlString, param, rethrowException: rethrowException, commandTimeout: commandTimeout, commandType: commandType);
                conn.Close();
                return result;
            }
        }
        #endregion

        #region QueryAsDictionaryListAsync

        /// <summary>
        /// Returns every row as a dictionary from column name to value. Both are converted with
        /// Convert.ChangeType, so the row set is read in full before conversion begins.
        /// </summary>
        public static async Task<List<Dictionary<TKey, TValue>>> QueryAsDictionaryListAsync<TKey, TValue>(this IDbConnection conn, string sqlString, object param, bool returnNullOnEmpty, IDbTransaction transaction = null, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                conn?.TryOpenConnection();

                var resultList = new List<Dictionary<TKey, TValue>>();

                // The non-generic QueryAsync yields dynamic Dapper rows, which can be viewed as
                // IDictionary<string, object>.
                var queryResult = await conn.QueryAsync(sqlString, param, transaction, commandTimeout, commandType);
    
                queryResult.ToList().ForEach(row =>
                {
                    // Example: with TKey=string and TValue=string, the row id=5, name="a" becomes
                    // {"id":"5","name":"a"}. A conversion that fails, or a null value when TValue
                    // is a value type, throws. The catch below then handles it.
                    var rowDictionary = (row as IDictionary<string, object>).ToDictionary(kv => (TKey)Convert.ChangeType(kv.Key,typeof(TKey)),
                                                                               kv => (TValue)Convert.ChangeType(kv.Value, typeof(TValue)));
                    resultList.Add(rowDictionary);

                });

                // A non-empty list is returned as is. An empty list becomes null when
                // returnNullOnEmpty is set, and otherwise stays an empty list.
                return (resultList.Any() ? resultList : returnNullOnEmpty ? null : resultList); 

            }
            catch (Exception e)
            {
                return Connection.HandleException<List<Dictionary<TKey, TValue>>>(e, conn, sqlString, param, false, rethrowException, string.Empty);

            }


        }

        public static async Task<List<Dictionary<TKey, TValue>>> QueryAsDictionaryListAsync<TKey, TValue>(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sqlString, object param, bool returnNullOnEmpty, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            using (var conn = await dataSourceRegistry.OpenConnectionAsync(string.IsNullOrEmpty(dataSourceName) ? null : dataSourceName))
            {
                List<Dictionary<TKey, TValue>> result = await conn.QueryAsDictionaryListAsync<TKey, TValue>(sqlString, param, returnNullOnEmpty, rethrowException: rethrowException, commandTimeout: commandTimeout, commandType: commandType);
                conn.Close();
                return result;
            }
        }

        #endregion

        #region QueryFirstOrDefaultAsDictionaryAsync

        /// <summary>
        /// Builds the full dictionary list and keeps only its first row, so every row the query
        /// returns is read and converted.
        /// </summary>
        public static async Task<Dictionary<TKey, TValue>> QueryFirstOrDefaultAsDictionaryAsync<TKey, TValue>(this IDbConnection conn, string sqlString, object param, bool returnNullOnEmpty, IDbTransaction transaction = null, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                conn?.TryOpenConnection();

                // Passing false for returnNullOnEmpty makes an empty result an empty list. A null
                // list can still come back from HandleException when the inner call does not
                // rethrow.
                var resultList = await conn.QueryAsDictionaryListAsync<TKey, TValue>(sqlString, param, false, transaction, rethrowException, commandTimeout, commandType);

                // The null-conditional handles that null list. FirstOrDefault gives null for an
                // empty list.
                var result = resultList?.FirstOrDefault();
                // No rows, or a row with no columns: null or an empty dictionary, depending on
                // returnNullOnEmpty. Otherwise: the first row.
                return (result != null && result.Any()) ? result : returnNullOnEmpty ? null : new Dictionary<TKey, TValue>();
            }
            catch (Exception e)
            {
                return Connection.HandleException<Dictionary<TKey, TValue>>(e, conn, sqlString, param, false, rethrowException, string.Empty);
            }
        }

        public static async Task<Dictionary<TKey, TValue>> QueryFirstOrDefaultAsDictionaryAsync<TKey, TValue>(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sqlString, object param, bool returnNullOnEmpty, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            using (var conn = await dataSourceRegistry.OpenConnectionAsync(string.IsNullOrEmpty(dataSourceName) ? null : dataSourceName))
            {
                Dictionary<TKey, TValue> result = await conn.QueryFirstOrDefaultAsDictionaryAsync<TKey, TValue>(sqlString, param, returnNullOnEmpty, rethrowException: rethrowException, commandTimeout: commandTimeout, commandType: commandType);
                conn.Close();
                return result; 
            }
        }
        #endregion

        #region QuerySingleOrDefaultAsDictionaryAsync

        /// <summary>
        /// Single-row version of the dictionary query: zero rows follow returnNullOnEmpty, one row
        /// is returned, and more than one row throws.
        /// </summary>
        public static async Task<Dictionary<TKey, TValue>> QuerySingleOrDefaultAsDictionaryAsync<TKey, TValue>(this IDbConnection conn, string sqlString, object param, bool returnNullOnEmpty, IDbTransaction transaction = null, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            Dictionary<TKey, TValue> result = null;

            try
            {
                conn?.TryOpenConnection();

                var resultList = await conn.QueryAsDictionaryListAsync<TKey, TValue>(sqlString, param, false, transaction, rethrowException, commandTimeout, commandType);

                // Example: a query returning 3 rows throws with the count 3 in its message. A
                // query returning 1 row falls through to the selection below.
                if (resultList != null && resultList.Count > 1)
                    throw new InvalidOperationException($"SingleOrDefault SQL query returned more than one row (rows returned: {resultList.Count}). Use FirstOrDefault query if more than one row expected.");


                // A null or empty list means no row matched, and that gives null or an empty
                // dictionary, depending on returnNullOnEmpty.
                var singleResult = (resultList != null && resultList.Any()) ? resultList.FirstOrDefault() : null;
                result = (singleResult != null && singleResult.Any()) ? singleResult : returnNullOnEmpty ? null : new Dictionary<TKey, TValue>();
            }
            catch (InvalidOperationException)
            { 
                // Any InvalidOperationException raised in the try, including the row-count check
                // above, escapes unchanged. It skips HandleException whatever rethrowException
                // says.
                throw;
            }
            catch (Exception e)
            {
                // Every other exception goes through HandleException, and its value is returned
                // instead of result.
                return Connection.HandleException<Dictionary<TKey, TValue>>(e, conn, sqlString, param, false, rethrowException, string.Empty);
            }

            return result;
        }

        public static async Task<Dictionary<TKey, TValue>> QuerySingleOrDefaultAsDictionaryAsync<TKey, TValue>(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sqlString, object param, bool returnNullOnEmpty, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            using (var conn = await dataSourceRegistry.OpenConnectionAsync(string.IsNullOrEmpty(dataSourceName) ? null : dataSourceName))
            {
                Dictionary<TKey, TValue> result = await conn.QuerySingleOrDefaultAsDictionaryAsync<TKey, TValue>(sqlString, param, returnNullOnEmpty, rethrowException: rethrowException, commandTimeout: commandTimeout, commandType: commandType);
                conn.Close();
                return result; 
            }
        }
        #endregion

        #region QueryKeyValueAsDictionaryAsync

        /// <summary>
        /// Builds one dictionary from a two-column result, taking each row's key column as the
        /// dictionary key and its val column as the value.
        /// </summary>
        public static async Task<Dictionary<TKey, TValue>> QueryKeyValueAsDictionaryAsync<TKey, TValue>(this IDbConnection conn, string sqlString, object param, bool returnNullOnEmpty, IDbTransaction transaction = null, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                conn?.TryOpenConnection();

                Dictionary<TKey, TValue> resultDict = new Dictionary<TKey, TValue>();

                // Rows come back dynamic, so the member names used below are bound at run time
                // rather than checked at compile time.
                var queryResult = await conn.QueryAsync(sqlString, param, transaction, commandTimeout, commandType);

                queryResult.ToList().ForEach(row =>
                {
                    // Example: rows (1,"a") and (2,"b") with TKey=int and TValue=string give
                    // {1:"a", 2:"b"}. A repeated key makes Dictionary.Add throw ArgumentException,
                    // which goes to the catch below.
                    resultDict.Add(key: (TKey)Convert.ChangeType(row.key, typeof(TKey)), value: (TValue)Convert.ChangeType(row.val, typeof(TValue)));  // row must have 'key' and 'val' fields
                });
                // An empty result gives null or a new empty dictionary, depending on
                // returnNullOnEmpty.
                return resultDict.Any() ? resultDict : (returnNullOnEmpty ? null : new Dictionary<TKey, TValue>());
            }
            catch (Exception e)
            {
                return Connection.HandleException<Dictionary<TKey, TValue>>(e, conn, sqlString, param, false, rethrowException, string.Empty);
            }
        }

        /// <summary>
        /// Same open, call, close pattern as the other registry overloads, with the key and val
        /// column rule of the connection overload.
        /// </summary>
        public static async Task<Dictionary<TKey, TValue>> QueryKeyValueAsDictionaryAsync<TKey, TValue>(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sqlString, object param, bool returnNullOnEmpty, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            using (var conn = await dataSourceRegistry.OpenConnectionAsync(string.IsNullOrEmpty(dataSourceName) ? null : dataSourceName))
            {
                Dictionary<TKey, TValue> result = await conn.QueryKeyValueAsDictionaryAsync<TKey, TValue>(sqlString, param, returnNullOnEmpty, rethrowException: rethrowException, commandTimeout: commandTimeout, commandType: commandType);
                conn.Close();
                return result;
            }
        }

        #endregion

        #region QueryAsListAsync

        /// <summary>
        /// Maps each row to T with Dapper. No rows gives an empty list, or null with returnNullOnEmpty.
        /// </summary>
        public static async Task<List<T>> QueryAsListAsync<T>(this IDbConnection conn, string sqlString, object param, bool returnNullOnEmpty, IDbTransaction transaction = null, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                conn?.TryOpenConnection();

                // ToList copies Dapper's result into a List<T> before the empty check, so the list
                // returned is the one built here.
                var resultList = ( await conn.QueryAsync<T>(sqlString, param, transaction, commandTimeout, commandType) ).ToList();
                return resultList.Any() ? resultList : (returnNullOnEmpty ? null : new List<T>()); 
            }
            catch (Exception e)
            {
                // Mapping failures, such as a column that cannot be converted to a property of T,
                // also end up here.
                return Connection.HandleException<List<T>>(e, conn, sqlString, param, false, rethrowException, string.Empty);
            }
        }

        public static async Task<List<T>> QueryAsListAsync<T>(IDataSourceRegistry<DbDataSource> dataSourceRegistry, string dataSourceName, string sqlString, object param, bool returnNullOnEmpty, bool rethrowException = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            using (var conn = await dataSourceRegistry.OpenConnectionAsync(string.IsNullOrEmpty(dataSourceName) ? null : dataSourceName))
            {
                // Whether a value or an exception comes back is decided inside the connection
                // overload, from returnNullOnEmpty and rethrowException.
                List<T> result = await conn.QueryAsListAsync<T>(sqlString, param, returnNullOnEmpty, rethrowException: rethrowException, commandTimeout: commandTimeout, commandType: commandType);
                conn.Close();
                return result;
            }
        }

        #endregion

    }
}
