/*
 * Wraps Dapper's SqlMapper calls in static helpers that each open their own connection, optionally
 * run the statement inside a transaction, and send every exception to Connection.HandleException
 * along with the connection string, SQL, parameters and the caller's flags. The async methods
 * await Connection.OpenDbConnectionAsync and begin a transaction on its result without calling
 * Open, while the sync methods build the connection with Connection.CreateDbConnection and open it
 * themselves. Results come back as a mapped type, a List<T>, or dictionaries built by running each
 * column name and value through Convert.ChangeType. Where a returnNullOnEmpty flag exists, it
 * picks between null and an empty collection when no rows come back, and it is also handed to
 * HandleException. The first-row dictionary methods delegate to the dictionary-collection methods,
 * so they reuse that connection and conversion logic.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;

namespace syntax.DbFx.Dapper
{
    //https://stackoverflow.com/a/23605190/2965821
    //https://dapper-tutorial.net/queryfirstordefault 
    public static class Cmd
    {
        #region ASYNC

        /// <summary>
        /// Returns the row count Dapper reports for the statement. On any failure the result is
        /// whatever Connection.HandleException&lt;int&gt; produces, called with returnNullOnEmpty
        /// false and an empty hint message.
        /// </summary>
        public static async Task<int> ExecuteAsync(
            string sqlConnectionString,
            string sqlString,
            object param,
            string connectionProviderName = "",
            bool useTransaction = false,
            bool rethrowException = false,
            int? commandTimeout = null,
            CommandType? commandType = null
        )
        {
            try
            {
                // The transaction sits in an inner using, so it is disposed before the connection
                // that owns it. When useTransaction is false it is null, which using accepts and
                // Dapper treats as running without a transaction.
                using (var conn = await Connection.OpenDbConnectionAsync(connectionProviderName, sqlConnectionString))
                using (var transaction = useTransaction ? conn.BeginTransaction() : null)
                {
                    var result = await SqlMapper.ExecuteAsync(conn, sqlString, param, transaction, commandTimeout, commandType);
                    // Commit is reached only after the statement succeeds; if ExecuteAsync throws,
                    // the transaction is disposed uncommitted and control jumps to the catch.
                    transaction?.Commit();
                    return result;
                }
            }
            catch (Exception ex)
            {
                // This catch also covers failures while opening the connection, beginning the
                // transaction or committing, not just errors from the SQL itself.
                return Connection.HandleException<int>(ex, sqlConnectionString, sqlString, param, false, rethrowException, string.Empty);
            }
        }

        /// <summary>
        /// Maps the first row to T and ignores any further rows; with no rows it yields default(T),
        /// for example null for a class or 0 for int.
        /// </summary>
        public static async Task<T> QueryFirstOrDefaultAsTypeAsync<T>(
            string sqlConnectionString,
            string sqlString,
            object param,
            string connectionProviderName = "",
            bool useTransaction = false,
            bool rethrowException = false,
            int? commandTimeout = null,
            CommandType? commandType = null
        )
        {
            try
            {
                using (var conn = await Connection.OpenDbConnectionAsync(connectionProviderName, sqlConnectionString))
                using (var transaction = useTransaction ? conn.BeginTransaction() : null)
                {
                    var result = await SqlMapper.QueryFirstOrDefaultAsync<T>(conn, sqlString, param, transaction, commandTimeout, commandType);
                    transaction?.Commit();
                    return result;
                }
            }
            catch (Exception ex)
            {
                return Connection.HandleException<T>(ex, sqlConnectionString, sqlString, param, false, rethrowException, string.Empty);
            }
        }

        /// <summary>
        /// Unlike the First variant, Dapper throws here when the query returns more than one row,
        /// and that exception goes to HandleException. Zero rows still give default(T).
        /// </summary>
        public static async Task<T> QuerySingleOrDefaultAsTypeAsync<T>(
            string sqlConnectionString,
            string sqlString,
            object param,
            string connectionProviderName = "",
            bool useTransaction = false,
            bool rethrowException = false,
            int? commandTimeout = null,
            CommandType? commandType = null)
        {
            try
            {
                using (var conn = await Connection.OpenDbConnectionAsync(connectionProviderName, sqlConnectionString))
                using (var transaction = useTransaction ? conn.BeginTransaction() : null)
                {
                    var result = await SqlMapper.QuerySingleOrDefaultAsync<T>(conn, sqlString, param, transaction, commandTimeout, commandType);
                    transaction?.Commit();
                    return result;
                }
            }
            catch (Exception ex)
            {
                return Connection.HandleException<T>(ex, sqlConnectionString, sqlString, param, false, rethrowException, string.Empty);
            }
        }

        /// <summary>
        /// Each row arrives as a Dapper dynamic row, which is cast to IDictionary&lt;string,
        /// object&gt;. Every column name is converted to TKey and every value to TValue with
        /// Convert.ChangeType. For example, with TKey string and TValue int, a row with Id = 5L
        /// becomes {"Id": 5}. A null column value cannot convert to a value-type TValue, and the
        /// resulting exception reaches the catch.
        /// </summary>
        public static async Task<List<Dictionary<TKey, TValue>>> QueryAsDictionaryCollectionAsync<TKey, TValue>(
            string sqlConnectionString,
            string sqlString,
            object param,
            bool returnNullOnEmpty,
            string connectionProviderName = "",
            bool useTransaction = false,
            bool rethrowException = false,
            int? commandTimeout = null,
            CommandType? commandType = null
        )
        {
            try
            {
                using (var conn = await Connection.OpenDbConnectionAsync(connectionProviderName, sqlConnectionString))
                using (var transaction = useTransaction ? conn.BeginTransaction() : null)
                {
                    var dictCollection = new List<Dictionary<TKey, TValue>>();
                    var dynamicItems = await SqlMapper.QueryAsync(conn, sqlString, param, transaction, commandTimeout, commandType) as IEnumerable<dynamic>;
                    // The buffered rows are already in memory, so the commit happens before
                    // conversion. A later conversion failure therefore does not undo work the SQL
                    // did in the transaction.
                    transaction?.Commit();

                    if (dynamicItems != null)
                        foreach (IDictionary<string, object> row in dynamicItems)
                        {
                            // Copying the row into a plain Dictionary<string, object> gives
                            // ToDictionary an ordinary sequence of key/value pairs. ToDictionary
                            // throws if two column names convert to the same TKey.
                            var objDict = new Dictionary<string, object>(row);
                            var convertedDict = objDict
                                .ToDictionary(
                                        keySelector: d => (TKey)Convert.ChangeType(d.Key, typeof(TKey)),
                                        elementSelector: d => (TValue)Convert.ChangeType(d.Value, typeof(TValue)));
                            dictCollection.Add(convertedDict);
                        }

                    // An empty list is replaced by null only when returnNullOnEmpty is true;
                    // otherwise the same empty list instance is returned.
                    return dictCollection.Any() ? dictCollection :
                        returnNullOnEmpty ? null : dictCollection;
                }
            }
            catch (Exception ex)
            {
                return Connection.HandleException<List<Dictionary<TKey, TValue>>>(ex, sqlConnectionString, sqlString, param, returnNullOnEmpty, rethrowException, string.Empty);
            }
        }
        
        
        /// <summary>
        /// Calls QueryAsDictionaryCollectionAsync with returnNullOnEmpty false, so an empty result
        /// arrives as an empty list and this method's own flag decides the final shape. Errors
        /// inside that call first pass through its own HandleException. This catch sees only what
        /// escapes from there, plus anything thrown here.
        /// </summary>
        public static async Task<Dictionary<TKey, TValue>> QueryFirstOrDefaultAsDictionaryAsync<TKey, TValue>(
            string sqlConnectionString,
            string sqlString,
            object param,
            bool returnNullOnEmpty,
            string connectionProviderName = "",
            bool useTransaction = false,
            bool rethrowException = false,
            int? commandTimeout = null,
            CommandType? commandType = null
        )
        {
            try
            {
                var dictCollection = await QueryAsDictionaryCollectionAsync<TKey, TValue>(sqlConnectionString, sqlString, param, false, connectionProviderName,
                    useTransaction, rethrowException, commandTimeout, commandType);
                // The null-conditional guards against the inner call returning null from its error
                // path. Every row is read and converted, even though only the first is used.
                var singleDictionary = dictCollection?.FirstOrDefault();
                // No row, or a column-less first row, becomes null or an empty dictionary,
                // depending on returnNullOnEmpty.
                return singleDictionary != null && singleDictionary.Any() ? singleDictionary : returnNullOnEmpty ? null : new Dictionary<TKey, TValue>();
            }
            catch (Exception ex)
            {
                return Connection.HandleException<Dictionary<TKey, TValue>>(ex, sqlConnectionString, sqlString, param, returnNullOnEmpty, rethrowException, string.Empty);
            }
        }

        /// <summary>
        /// Each row must expose columns named key and val, and each row becomes one entry. Rows
        /// (key 'a', val 1) and (key 'b', val 2) give {a: 1, b: 2}. A repeated key, or a key that
        /// converts to null, makes ToDictionary throw. The catch then passes the aliasing hint to
        /// HandleException.
        /// </summary>
        public static async Task<Dictionary<TKey, TValue>> QueryKeyValueAsDictionaryAsync<TKey, TValue>(
            string sqlConnectionString,
            string sqlString,
            object param,
            bool returnNullOnEmpty,
            string connectionProviderName = "",
            bool useTransaction = false,
            bool rethrowException = false,
            int? commandTimeout = null,
            CommandType? commandType = null
        )
        {
            try
            {
                using (var conn = await Connection.OpenDbConnectionAsync(connectionProviderName, sqlConnectionString))
                using (var transaction = useTransaction ? conn.BeginTransaction() : null)
                {
                    var dynamicItems = await SqlMapper.QueryAsync(conn, sqlString, param, transaction, commandTimeout, commandType) as IEnumerable<dynamic>;
                    // The lambda parameters are dynamic, so d.key and d.val are resolved by column
                    // name at runtime. Here conversion runs before Commit, unlike the collection
                    // methods, so any conversion failure skips the commit.
                    var converted = dynamicItems?.ToDictionary(
                        keySelector: d => (TKey)Convert.ChangeType(d.key, typeof(TKey)),
                        elementSelector: d => (TValue)Convert.ChangeType(d.val, typeof(TValue))
                    );
                    transaction?.Commit();

                    // A null or empty dictionary becomes null when returnNullOnEmpty is true,
                    // otherwise a new empty dictionary.
                    return converted != null && converted.Any() ? converted :
                           (returnNullOnEmpty ? null : new Dictionary<TKey, TValue>());
                }
            }
            catch (Exception ex)
            {
                return Connection.HandleException<Dictionary<TKey, TValue>>(ex, sqlConnectionString, sqlString, param, returnNullOnEmpty, rethrowException,
                    "The resulting two properties must be aliased [key] and [val] in SQL");
            }
        }

        /// <summary>
        /// Maps every row to T and returns them as a list. No rows give null or an empty list
        /// according to returnNullOnEmpty, and failures give whatever
        /// HandleException&lt;List&lt;T&gt;&gt; returns.
        /// </summary>
        public static async Task<List<T>> QueryAsListAsync<T>(
            string sqlConnectionString,
            string sqlString,
            object param,
            bool returnNullOnEmpty,
            string connectionProviderName = "",
            bool useTransaction = false,
            bool rethrowException = false,
            int? commandTimeout = null,
            CommandType? commandType = null
        )
        {
            try
            {
                using (var conn = await Connection.OpenDbConnectionAsync(connectionProviderName, sqlConnectionString))
                using (var transaction = useTransaction ? conn.BeginTransaction() : null)
                {
                    var items = await SqlMapper.QueryAsync<T>(conn, sqlString, param, transaction, commandTimeout, commandType);
                    // ToList copies the rows into a List<T> before the commit, so the transaction
                    // is committed only after every row has been mapped.
                    var rows = items?.ToList();
                    transaction?.Commit();

                    return rows != null && rows.Any() ? rows :
                           (returnNullOnEmpty ? null : new List<T>());
                }
            }
            catch (Exception ex)
            {
                return Connection.HandleException<List<T>>(ex, sqlConnectionString, sqlString, param, returnNullOnEmpty, rethrowException, string.Empty);
            }
        }

        #endregion



        #region SYNC
        /// <summary>
        /// Synchronous twin of ExecuteAsync, with the same transaction and error handling.
        /// </summary>
        public static int Execute(
            string sqlConnectionString,
            string sqlString,
            object param,
            string connectionProviderName = "",
            bool useTransaction = false,
            bool rethrowException = false,
            int? commandTimeout = null,
            CommandType? commandType = null
        )
        {
            try
            {
                using (var conn = Connection.CreateDbConnection(connectionProviderName, sqlConnectionString, false))
                {
                    // The connection must be opened before BeginTransaction, because a transaction
                    // can only start on an open connection. Opening outside the transaction using
                    // also keeps Open failures inside the try.
                    conn.Open();
                    using (var transaction = useTransaction ? conn.BeginTransaction() : null)
                    {
                        var result = SqlMapper.Execute(conn, sqlString, param, transaction, commandTimeout, commandType);
                        transaction?.Commit();
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                return Connection.HandleException<int>(ex, sqlConnectionString, sqlString, param, false, rethrowException, string.Empty);
            }
        }

        /// <summary>
        /// Synchronous twin of QueryFirstOrDefaultAsTypeAsync: the first row maps to T, and no rows
        /// give default(T).
        /// </summary>
        public static T QueryFirstOrDefaultAsType<T>(
            string sqlConnectionString,
            string sqlString,
            object param,
            string connectionProviderName = "",
            bool useTransaction = false,
            bool rethrowException = false,
            int? commandTimeout = null,
            CommandType? commandType = null
        )
        {
            try
            {
                using (var conn = Connection.CreateDbConnection(connectionProviderName, sqlConnectionString, false))
                {
                    conn.Open();
                    using (var transaction = useTransaction ? conn.BeginTransaction() : null)
                    {
                        var result = SqlMapper.QueryFirstOrDefault<T>(conn, sqlString, param, transaction, commandTimeout, commandType);
                        transaction?.Commit();
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                return Connection.HandleException<T>(ex, sqlConnectionString, sqlString, param, false, rethrowException, string.Empty);
            }
        }

        /// <summary>
        /// As in the async form, more than one row makes Dapper throw, and the exception lands in
        /// the catch.
        /// </summary>
        public static T QuerySingleOrDefaultAsType<T>(
            string sqlConnectionString,
            string sqlString,
            object param,
            string connectionProviderName = "",
            bool useTransaction = false,
            bool rethrowException = false,
            int? commandTimeout = null,
            CommandType? commandType = null
        )
        {
            try
            {
                using (var conn = Connection.CreateDbConnection(connectionProviderName, sqlConnectionString, false))
                {
                    conn.Open();
                    using (var transaction = useTransaction ? conn.BeginTransaction() : null)
                    {
                        var result = SqlMapper.QuerySingleOrDefault<T>(conn, sqlString, param, transaction, commandTimeout, commandType);
                        transaction?.Commit();
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                return Connection.HandleException<T>(ex, sqlConnectionString, sqlString, param, false, rethrowException, string.Empty);
            }
        }

        /// <summary>
        /// Synchronous twin of QueryAsDictionaryCollectionAsync. Each row becomes a dictionary of
        /// converted column names and values, and an empty result becomes null or an empty list.
        /// </summary>
        public static List<Dictionary<TKey, TValue>> QueryAsDictionaryCollection<TKey, TValue>(
            string sqlConnectionString,
            string sqlString,
            object param,
            bool returnNullOnEmpty,
            string connectionProviderName = "",
            bool useTransaction = false,
            bool rethrowException = false,
            int? commandTimeout = null,
            CommandType? commandType = null
        )
        {
            try
            {
                using (var conn = Connection.CreateDbConnection(connectionProviderName, sqlConnectionString, false))
                {
                    conn.Open();
                    using (var transaction = useTransaction ? conn.BeginTransaction() : null)
                    {
                        var dictCollection = new List<Dictionary<TKey, TValue>>();
                        // The true argument asks Dapper to buffer, so all rows are read before
                        // Commit and conversion happens after the commit, matching the async
                        // version.
                        var dynamicItems = SqlMapper.Query(conn, sqlString, param, transaction, true, commandTimeout, commandType) as IEnumerable<dynamic>;
                        transaction?.Commit();
                        if (dynamicItems != null)
                            foreach (IDictionary<string, object> row in dynamicItems)
                            {
                                var objDict = new Dictionary<string, object>(row);
                                var convertedDict = objDict
                                    .ToDictionary(
                                        keySelector: d => (TKey)Convert.ChangeType(d.Key, typeof(TKey)),
                                        elementSelector: d => (TValue)Convert.ChangeType(d.Value, typeof(TValue)));
                                dictCollection.Add(convertedDict);
                            }

                        // Returns the same empty list unless returnNullOnEmpty is true, in which
                        // case it returns null.
                        return dictCollection.Any() ? dictCollection :
                            returnNullOnEmpty ? null : dictCollection;
                    }
                }
            }
            catch (Exception ex)
            {
                return Connection.HandleException<List<Dictionary<TKey, TValue>>>(ex, sqlConnectionString, sqlString, param, returnNullOnEmpty, rethrowException, string.Empty);
            }
        }

        /// <summary>
        /// Delegates to QueryAsDictionaryCollection with returnNullOnEmpty false and takes its
        /// first row. A missing row or a row with no columns becomes null or a new empty dictionary
        /// according to this call's flag.
        /// </summary>
        public static Dictionary<TKey, TValue> QueryFirstOrDefaultAsDictionary<TKey, TValue>(
            string sqlConnectionString,
            string sqlString,
            object param,
            bool returnNullOnEmpty,
            string connectionProviderName = "",
            bool useTransaction = false,
            bool rethrowException = false,
            int? commandTimeout = null,
            CommandType? commandType = null
        )
        {
            try
            {
                var singleDictionary = QueryAsDictionaryCollection<TKey, TValue>(sqlConnectionString, sqlString, param, false, connectionProviderName,
                    useTransaction, rethrowException, commandTimeout, commandType)?.FirstOrDefault();
                return singleDictionary != null && singleDictionary.Any() ? singleDictionary : returnNullOnEmpty ? null : new Dictionary<TKey, TValue>();
            }
            catch (Exception ex)
            {
                return Connection.HandleException<Dictionary<TKey, TValue>>(ex, sqlConnectionString, sqlString, param, returnNullOnEmpty, rethrowException, string.Empty);
            }
        }

        /// <summary>
        /// Synchronous twin of QueryKeyValueAsDictionaryAsync, expecting columns aliased key and
        /// val and turning each row into one dictionary entry.
        /// </summary>
        public static Dictionary<TKey, TValue> QueryKeyValueAsDictionary<TKey, TValue>(
            string sqlConnectionString,
            string sqlString,
            object param,
            bool returnNullOnEmpty,
            string connectionProviderName = "",
            bool useTransaction = false,
            bool rethrowException = false,
            int? commandTimeout = null,
            CommandType? commandType = null
        )
        {
            try
            {
                using (var conn = Connection.CreateDbConnection(connectionProviderName, sqlConnectionString, false))
                {
                    conn.Open();
                    using (var transaction = useTransaction ? conn.BeginTransaction() : null)
                    {
                        var dynamicItems =
                            SqlMapper.Query(conn, sqlString, param, transaction, true, commandTimeout, commandType) as
                                IEnumerable<dynamic>;
                        // The conversion runs inside the transaction scope before Commit, so a
                        // duplicate key or a failed conversion leaves the transaction uncommitted.
                        var converted = dynamicItems?.ToDictionary(
                            keySelector: d => (TKey)Convert.ChangeType(d.key, typeof(TKey)),
                            elementSelector: d => (TValue)Convert.ChangeType(d.val, typeof(TValue))
                        );
                        transaction?.Commit();
                        return converted != null && converted.Any() ? converted :
                               (returnNullOnEmpty ? null : new Dictionary<TKey, TValue>());
                    }
                }
            }
            catch (Exception ex)
            {
                return Connection.HandleException<Dictionary<TKey, TValue>>(ex, sqlConnectionString, sqlString, param, returnNullOnEmpty, rethrowException,
                    "The resulting two properties must be aliased [key] and [val] in SQL");
            }
        }

        /// <summary>
        /// Synchronous twin of QueryAsListAsync, mapping every row to T.
        /// </summary>
        public static List<T> QueryAsList<T>(
            string sqlConnectionString,
            string sqlString,
            object param,
            bool returnNullOnEmpty,
            string connectionProviderName = "",
            bool useTransaction = false,
            bool rethrowException = false,
            int? commandTimeout = null,
            CommandType? commandType = null
        )
        {
            try
            {
                using (var conn = Connection.CreateDbConnection(connectionProviderName, sqlConnectionString, false))
                {
                    conn.Open();
                    using (var transaction = useTransaction ? conn.BeginTransaction() : null)
                    {
                        // The buffered query is copied into a List<T> before the commit, so rows
                        // are fully read while the transaction is still open.
                        var collection = SqlMapper.Query<T>(conn, sqlString, param, transaction, true, commandTimeout, commandType).ToList();
                        transaction?.Commit();
                        // An empty list becomes null when returnNullOnEmpty is true, otherwise a
                        // fresh empty list rather than the one just built.
                        return collection == null || !collection.Any() ? (returnNullOnEmpty ? null : new List<T>()) : collection;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in opening, querying, mapping or committing ends up here and is
                // handled the same way as in the async list method.
                return Connection.HandleException<List<T>>(ex, sqlConnectionString, sqlString, param, returnNullOnEmpty, rethrowException, string.Empty);
            }
        }
        #endregion
    }



}
