/*
 * Runs SQL through Dapper on a connection built by Connection, from a provider name and a
 * connection string. Each method opens its own connection and can open a transaction. It runs one
 * command or query and commits only after the results are fully read. Rows are shaped into a
 * count, a typed value, a list, a dictionary per row, or a key/val map. The sync methods mirror
 * the async ones step for step. Every exception goes to Connection.HandleException, along with the
 * connection string, SQL, parameters, the returnNullOnEmpty flag and rethrowException, and
 * whatever that helper returns becomes the method's result.
 */
using System.Data;
using Dapper;

namespace syntax.DbFx.Dapper;

/// <summary>
/// Stateless: nothing is shared between calls, so each call pays for its own connection and
/// optional transaction, and two calls never share a transaction.
/// </summary>
public static class Cmd
{
    /// <summary>
    ///     Asynchronously executes an SQL command and returns the number of affected rows.
    /// </summary>
    /// <param name="sqlConnectionString">The connection string for the database.</param>
    /// <param name="sqlString">The SQL command to execute.</param>
    /// <param name="param">Parameters for the SQL command (optional).</param>
    /// <param name="connectionProviderName">The connection provider name (optional).</param>
    /// <param name="useTransaction">Specifies whether to use a transaction.</param>
    /// <param name="commandTimeout">The command execution timeout (optional).</param>
    /// <param name="commandType">The type of command (StoredProcedure, Text, etc.) (optional).</param>
    /// <returns>The number of rows affected.</returns>
    public static async Task<int> ExecuteAsync(string sqlConnectionString, string sqlString, object param,
        string connectionProviderName = "", bool useTransaction = false, bool rethrowException = false,
        int? commandTimeout = null, CommandType? commandType = null)
    {
        // rethrowException is not in the summary above; it and the exception are passed to
        // HandleException, and with returnNullOnEmpty fixed to false here because a row count has
        // no empty form.
        try
        {
            // The returned connection is used at once to begin a transaction and run the command,
            // so it must come back already open.
            using var conn = await Connection.OpenDbConnectionAsync(connectionProviderName, sqlConnectionString);
            // With useTransaction false the transaction is null, and Dapper runs the command
            // without one. The using declarations dispose the transaction before the connection,
            // so a failure before Commit leaves an uncommitted transaction that ADO.NET rolls back
            // on dispose.
            using var transaction = useTransaction ? conn.BeginTransaction() : null;
            var result = await conn.ExecuteAsync(sqlString, param, transaction, commandTimeout, commandType);
            // Commit comes only after Dapper has returned, so any error in the command skips it
            // and lands in the catch with nothing committed.
            transaction?.Commit();
            return result;
        }
        catch (Exception ex)
        {
            return Connection.HandleException<int>(ex, sqlConnectionString, sqlString, param, false, rethrowException);
        }
    }

    /// <summary>
    /// Maps the first row to T and ignores any further rows. With no rows it gives default(T), for
    /// example null for a class or 0 for int.
    /// </summary>
    public static async Task<T?> QueryFirstOrDefaultAsTypeAsync<T>(string sqlConnectionString, string sqlString,
        object param, string connectionProviderName = "", bool useTransaction = false, bool rethrowException = false,
        int? commandTimeout = null, CommandType? commandType = null)
    {
        try
        {
            using var conn = await Connection.OpenDbConnectionAsync(connectionProviderName, sqlConnectionString);
            using var transaction = useTransaction ? conn.BeginTransaction() : null;
            var result = await conn.QueryFirstOrDefaultAsync<T>(sqlString, param, transaction, commandTimeout, commandType);
            transaction?.Commit();
            return result;
        }
        catch (Exception ex)
        {
            return Connection.HandleException<T?>(ex, sqlConnectionString, sqlString, param, false, rethrowException);
        }
    }

    /// <summary>
    /// Unlike the First variant, Dapper's QuerySingleOrDefault throws when the query yields more
    /// than one row. That exception reaches HandleException rather than the caller directly, unless
    /// rethrowException says otherwise.
    /// </summary>
    public static async Task<T?> QuerySingleOrDefaultAsTypeAsync<T>(string sqlConnectionString, string sqlString,
        object param, string connectionProviderName = "", bool useTransaction = false, bool rethrowException = false,
        int? commandTimeout = null, CommandType? commandType = null)
    {
        try
        {
            using var conn = await Connection.OpenDbConnectionAsync(connectionProviderName, sqlConnectionString);
            using var transaction = useTransaction ? conn.BeginTransaction() : null;
            var result = await conn.QuerySingleOrDefaultAsync<T>(sqlString, param, transaction, commandTimeout,
                commandType);
            transaction?.Commit();
            return result;
        }
        catch (Exception ex)
        {
            return Connection.HandleException<T?>(ex, sqlConnectionString, sqlString, param, false, rethrowException);
        }
    }

    /// <summary>
    /// Turns every row into a dictionary keyed by column name. For example, a row Id=5, Name='a'
    /// read with TKey=string and TValue=string becomes {"Id":"5","Name":"a"}.
    /// </summary>
    public static async Task<List<Dictionary<TKey, TValue>?>?> QueryAsDictionaryCollectionAsync<TKey, TValue>(
        string sqlConnectionString, string sqlString, object param, bool returnNullOnEmpty,
        string connectionProviderName = "", bool useTransaction = false, bool rethrowException = false,
        int? commandTimeout = null, CommandType? commandType = null)
    {
        try
        {
            using var conn = await Connection.OpenDbConnectionAsync(connectionProviderName, sqlConnectionString);
            using var transaction = useTransaction ? conn.BeginTransaction() : null;
            var dictCollection = new List<Dictionary<TKey, TValue>?>();
            // The non-generic QueryAsync yields Dapper's dynamic rows, buffered by default, so
            // they are all read before the commit on the next line.
            var results = await conn.QueryAsync(sqlString, param, transaction, commandTimeout, commandType);
            transaction?.Commit();
            if (results != null)
            {
                using var rows = results.GetEnumerator();
                while (rows.MoveNext())
                {
                    // Each dynamic row is cast to IDictionary<string, object> and copied. Each
                    // column name and value is then converted with Convert.ChangeType. A null
                    // value, or text that does not parse as TValue (for instance "abc" as int),
                    // throws, and the whole call falls into the catch.
                    var row =
                        new Dictionary<string, object>((IDictionary<string, object>)rows.Current)
                        .ToDictionary(
                            d => (TKey)Convert.ChangeType(d.Key, typeof(TKey)),
                            d => (TValue)Convert.ChangeType(d.Value, typeof(TValue))
                        );
                    dictCollection.Add(row);
                }
            }

            // A non-empty list is returned as is. An empty one becomes null only when
            // returnNullOnEmpty is true, so zero rows with false gives an empty list.
            return dictCollection.Any() ? dictCollection : returnNullOnEmpty ? null : dictCollection;
        }
        catch (Exception ex)
        {
            return Connection.HandleException<List<Dictionary<TKey, TValue>?>?>(ex, sqlConnectionString, sqlString, param,
                returnNullOnEmpty, rethrowException);
        }
    }

    /// <summary>
    /// Reuses the collection method with returnNullOnEmpty forced to false and takes its first
    /// row. Zero rows give null or an empty dictionary, as returnNullOnEmpty says. The inner call
    /// gets the same rethrowException, so with it set an inner failure surfaces in this catch.
    /// </summary>
    public static async Task<Dictionary<TKey, TValue>?> QueryFirstOrDefaultAsDictionaryAsync<TKey, TValue>(
        string sqlConnectionString, string sqlString, object param, bool returnNullOnEmpty,
        string connectionProviderName = "", bool useTransaction = false, bool rethrowException = false,
        int? commandTimeout = null, CommandType? commandType = null)
    {
        try
        {
            // The null-conditional guards against a null from the inner HandleException path
            // before FirstOrDefault is taken.
            var dictCollectionResults = (await QueryAsDictionaryCollectionAsync<TKey, TValue>(sqlConnectionString,
                sqlString, param,
                false, connectionProviderName, useTransaction, rethrowException, commandTimeout, commandType))?.FirstOrDefault();

            //If no row (or an empty dictionary) returns and returnNullOnEmpty = true, then modify the dictionary to equal null for this method's membership
            return dictCollectionResults != null && dictCollectionResults.Any()
                ? dictCollectionResults
                : (returnNullOnEmpty ? null : new Dictionary<TKey, TValue>());
        }
        catch (Exception ex)
        {
            return Connection.HandleException<Dictionary<TKey, TValue>?>(ex, sqlConnectionString, sqlString, param,
                returnNullOnEmpty,
                rethrowException);
        }
    }

    /// <summary>
    /// Builds one dictionary from the whole result set, taking the key from the column aliased key
    /// and the value from the column aliased val. For example, rows ('a',1) and ('b',2) with
    /// TKey=string and TValue=int give {"a":1,"b":2}.
    /// </summary>
    public static async Task<Dictionary<TKey, TValue>?> QueryKeyValueAsDictionaryAsync<TKey, TValue>(
        string sqlConnectionString, string sqlString, object param, bool returnNullOnEmpty,
        string connectionProviderName = "", bool useTransaction = false, bool rethrowException = false,
        int? commandTimeout = null,
        CommandType? commandType = null)
    {
        try
        {
            using var conn = await Connection.OpenDbConnectionAsync(connectionProviderName, sqlConnectionString);
            using var transaction = useTransaction ? conn.BeginTransaction() : null;
            var results = await conn.QueryAsync(sqlString, param, transaction, commandTimeout, commandType);

            // d.key and d.val are bound at runtime on Dapper's dynamic rows, so a wrong alias only
            // shows up when the query runs. A repeated key makes ToDictionary throw, and that
            // exception goes to the catch.
            var returnDictionary = results?.ToDictionary(
                d => (TKey)Convert.ChangeType(d.key, typeof(TKey)),
                d => (TValue)Convert.ChangeType(d.val, typeof(TValue))
            );

            //Commit changes done by SQL
            transaction?.Commit();

            // Zero rows yield an empty dictionary from ToDictionary, which becomes null when
            // returnNullOnEmpty is true.
            return returnDictionary == null || !returnDictionary.Any()
                ? (returnNullOnEmpty ? null : new Dictionary<TKey, TValue>())
                : returnDictionary;
        }
        catch (Exception ex)
        {
            // The extra text passed to HandleException states the aliasing rule that the
            // conversions above depend on.
            return Connection.HandleException<Dictionary<TKey, TValue>?>(ex, sqlConnectionString, sqlString, param,
                returnNullOnEmpty,
                rethrowException, "The resulting two properties must be aliased [key] and [val] in SQL");
        }
    }

    /// <summary>
    /// Dapper maps each row's columns onto T by name, or straight to T for a single-column scalar
    /// query. ToList materialises the rows before the commit.
    /// </summary>
    public static async Task<List<T>?> QueryAsListAsync<T>(string sqlConnectionString, string sqlString, object param,
        bool returnNullOnEmpty, string connectionProviderName = "", bool useTransaction = false,
        bool rethrowException = false, int? commandTimeout = null, CommandType? commandType = null)
    {
        try
        {
            using var conn = await Connection.OpenDbConnectionAsync(connectionProviderName, sqlConnectionString);
            using var transaction = useTransaction ? conn.BeginTransaction() : null;
            var recData = (await conn.QueryAsync<T>(sqlString, param, transaction, commandTimeout, commandType))?.ToList();
            transaction?.Commit();
            // A query with zero rows yields an empty list from ToList, which becomes null when
            // returnNullOnEmpty is true.
            return recData == null || !recData.Any() ? returnNullOnEmpty ? null : new List<T>() : recData;
        }
        catch (Exception ex)
        {
            return Connection.HandleException<List<T>?>(ex, sqlConnectionString, sqlString, param, returnNullOnEmpty, rethrowException);
        }
    }

    /// <summary>
    /// Sync counterpart of ExecuteAsync with the same transaction and error flow. The connection is
    /// created unopened and must be opened before BeginTransaction can be called.
    /// </summary>
    public static int Execute(string sqlConnectionString, string sqlString, object param,
        string connectionProviderName = "", bool useTransaction = false, bool rethrowException = false,
        int? commandTimeout = null, CommandType? commandType = null)
    {
        try
        {
            // The false argument is passed through to CreateDbConnection as it stands. The
            // explicit Open on the next line is what makes the connection usable.
            using var conn = Connection.CreateDbConnection(connectionProviderName, sqlConnectionString, false);
            conn.Open();
            using var transaction = useTransaction ? conn.BeginTransaction() : null;
            var result = conn.Execute(sqlString, param, transaction, commandTimeout, commandType);
            transaction?.Commit();
            return result;
        }
        catch (Exception ex)
        {
            return Connection.HandleException<int>(ex, sqlConnectionString, sqlString, param, false, rethrowException);
        }
    }

    /// <summary>
    /// Sync counterpart of QueryFirstOrDefaultAsTypeAsync: extra rows are ignored, and no rows give
    /// default(T).
    /// </summary>
    public static T? QueryFirstOrDefaultAsType<T>(string sqlConnectionString, string sqlString, object param,
        string connectionProviderName = "", bool useTransaction = false, bool rethrowException = false,
        int? commandTimeout = null, CommandType? commandType = null)
    {
        try
        {
            using var conn = Connection.CreateDbConnection(connectionProviderName, sqlConnectionString, false);
            conn.Open();
            using var transaction = useTransaction ? conn.BeginTransaction() : null;
            var result = conn.QueryFirstOrDefault<T>(sqlString, param, transaction, commandTimeout, commandType);
            transaction?.Commit();
            return result;
        }
        catch (Exception ex)
        {
            return Connection.HandleException<T?>(ex, sqlConnectionString, sqlString, param, false, rethrowException);
        }
    }

    /// <summary>
    /// Sync counterpart of QuerySingleOrDefaultAsTypeAsync: more than one row makes Dapper throw
    /// into the catch below.
    /// </summary>
    public static T? QuerySingleOrDefaultAsType<T>(string sqlConnectionString, string sqlString, object param,
        string connectionProviderName = "", bool useTransaction = false, bool rethrowException = false,
        int? commandTimeout = null, CommandType? commandType = null)
    {
        try
        {
            using var conn = Connection.CreateDbConnection(connectionProviderName, sqlConnectionString, false);
            conn.Open();
            using var transaction = useTransaction ? conn.BeginTransaction() : null;
            var result = conn.QuerySingleOrDefault<T>(sqlString, param, transaction, commandTimeout, commandType);
            transaction?.Commit();
            return result;
        }
        catch (Exception ex)
        {
            return Connection.HandleException<T?>(ex, sqlConnectionString, sqlString, param, false, rethrowException);
        }
    }

    /// <summary>
    /// Sync counterpart of QueryAsDictionaryCollectionAsync, with the same per-row column-name
    /// dictionaries and the same empty-result rule.
    /// </summary>
    public static List<Dictionary<TKey, TValue>?>? QueryAsDictionaryCollection<TKey, TValue>(
        string sqlConnectionString,
        string sqlString, object param, bool returnNullOnEmpty, string connectionProviderName = "",
        bool useTransaction = false, bool rethrowException = false, int? commandTimeout = null,
        CommandType? commandType = null)
    {
        try
        {
            using var conn = Connection.CreateDbConnection(connectionProviderName, sqlConnectionString, false);
            conn.Open();
            using var transaction = useTransaction ? conn.BeginTransaction() : null;
            var dictCollection = new List<Dictionary<TKey, TValue>?>();
            // The buffered argument is true, so every row is read into memory before the commit,
            // and the enumeration below no longer needs the open reader.
            var results = conn.Query(sqlString, param, transaction, true, commandTimeout, commandType);
            transaction?.Commit();
            if (results != null)
            {
                using var rows = results.GetEnumerator();
                while (rows.MoveNext())
                {
                    // Each row is copied first and then converted key by key.
                    var columns = new Dictionary<string, object>((IDictionary<string, object>)rows.Current);
                    var row = columns.ToDictionary(
                        d => (TKey)Convert.ChangeType(d.Key, typeof(TKey)),
                        d => (TValue)Convert.ChangeType(d.Value, typeof(TValue))
                    );
                    dictCollection.Add(row);
                }
            }

            // Same rule as the async version: zero rows with returnNullOnEmpty true give null, and
            // otherwise an empty list.
            return dictCollection.Any() ? dictCollection : returnNullOnEmpty ? null : dictCollection;
        }
        catch (Exception ex)
        {
            return Connection.HandleException<List<Dictionary<TKey, TValue>?>?>(ex, sqlConnectionString, sqlString, param,
                returnNullOnEmpty,
                rethrowException);
        }
    }

    /// <summary>
    /// Sync counterpart of QueryFirstOrDefaultAsDictionaryAsync, calling the collection method with
    /// returnNullOnEmpty false and taking its first dictionary.
    /// </summary>
    public static Dictionary<TKey, TValue>? QueryFirstOrDefaultAsDictionary<TKey, TValue>(string sqlConnectionString,
        string sqlString, object param, bool returnNullOnEmpty, string connectionProviderName = "",
        bool useTransaction = false, bool rethrowException = false, int? commandTimeout = null,
        CommandType? commandType = null)
    {
        try
        {
            // The null-forgiving operator dereferences the inner result directly. So whatever the
            // inner call returns must be a list for FirstOrDefault to run, and any exception here
            // ends in the catch below.
            var dictCollectionResults = QueryAsDictionaryCollection<TKey, TValue>(sqlConnectionString, sqlString, param,
                    false, connectionProviderName, useTransaction, rethrowException, commandTimeout, commandType)!
                .FirstOrDefault();

            // As in the async version, zero rows give null or an empty dictionary, as
            // returnNullOnEmpty says.
            return dictCollectionResults != null && dictCollectionResults.Any()
                ? dictCollectionResults
                : (returnNullOnEmpty ? null : new Dictionary<TKey, TValue>());
        }
        catch (Exception ex)
        {
            return Connection.HandleException<Dictionary<TKey, TValue>?>(ex, sqlConnectionString, sqlString, param,
                returnNullOnEmpty, rethrowException);
        }
    }

    /// <summary>
    /// Sync counterpart of QueryKeyValueAsDictionaryAsync: the SQL must return columns aliased key
    /// and val, one entry per row.
    /// </summary>
    public static Dictionary<TKey, TValue>? QueryKeyValueAsDictionary<TKey, TValue>(string sqlConnectionString,
        string sqlString, object param, bool returnNullOnEmpty, string connectionProviderName = "",
        bool useTransaction = false, bool rethrowException = false, int? commandTimeout = null,
        CommandType? commandType = null)
    {
        try
        {
            using var conn = Connection.CreateDbConnection(connectionProviderName, sqlConnectionString, false);
            conn.Open();
            using var transaction = useTransaction ? conn.BeginTransaction() : null;
            // Buffered reading means the dictionary below is built from rows already in memory,
            // before the commit that follows it.
            var results = conn.Query(sqlString, param, transaction, true, commandTimeout, commandType);
            var returnDictionary = results?.ToDictionary(
                d => (TKey)Convert.ChangeType(d.key, typeof(TKey)),
                d => (TValue)Convert.ChangeType(d.val, typeof(TValue))
            );

            //Commit Changes (done by SQL)
            transaction?.Commit();

            return returnDictionary == null || !returnDictionary.Any()
                ? (returnNullOnEmpty ? null : new Dictionary<TKey, TValue>())
                : returnDictionary;
        }
        catch (Exception ex)
        {
            // Passes the same aliasing message as the async version, so both variants report the
            // key/val rule on failure.
            return Connection.HandleException<Dictionary<TKey, TValue>?>(ex, sqlConnectionString, sqlString, param,
                returnNullOnEmpty, rethrowException, "The resulting two properties must be aliased [key] and [val] in SQL");
        }
    }

    /// <summary>
    /// Sync counterpart of QueryAsListAsync: rows are mapped onto T by Dapper and buffered into a
    /// list before the commit.
    /// </summary>
    public static List<T>? QueryAsList<T>(string sqlConnectionString, string sqlString, object param,
        bool returnNullOnEmpty, string connectionProviderName = "", bool useTransaction = false,
        bool rethrowException = false, int? commandTimeout = null, CommandType? commandType = null)
    {
        try
        {
            using var conn = Connection.CreateDbConnection(connectionProviderName, sqlConnectionString, false);
            conn.Open();
            using var transaction = useTransaction ? conn.BeginTransaction() : null;
            // Unlike the async version there is no null-conditional before ToList, so the result
            // is taken straight from Query.
            var recData = conn.Query<T>(sqlString, param, transaction, true, commandTimeout, commandType).ToList();
            transaction?.Commit();
            return recData == null || !recData.Any() ? returnNullOnEmpty ? null : new List<T>() : recData;
        }
        catch (Exception ex)
        {
            // returnNullOnEmpty is passed along, so HandleException can choose between null and an
            // empty list for the failure result.
            return Connection.HandleException<List<T>?>(ex, sqlConnectionString, sqlString, param, returnNullOnEmpty, rethrowException);
        }
    }
}
