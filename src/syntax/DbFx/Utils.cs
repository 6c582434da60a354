using syntax.DbFx.Handlers;
using syntax.FxDependencies;
using Dapper;
using Microsoft.Data.SqlClient;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Globalization;

namespace syntax.DbFx
{
    public static class Utils
    {
        /// <summary>
        /// Doubles each single quote so the text can sit inside a quoted SQL literal, for example
        /// O'Brien becomes O''Brien. Other characters pass through unchanged.
        /// </summary>
        public static string EscapeForSql(string s)
        {
            return s.Replace("'", "''");
        }

        public static string GenerateDbDate(DateTime d, DatabaseProvider dbProvider, CultureInfo ci)
        {
            // The provider argument is not used. The fixed format uses the calendar and separators
            // of ci, so 2024-03-05 14:07:09.250 gives 20240305 14:07:09.250 under a Gregorian
            // culture.
            return d.ToString("yyyyMMdd HH:mm:ss.fff", ci);
        }

        /// <summary>
        /// The replacement is returned from a delegate rather than passed as a string, so a '$' in
        /// an inlined value is copied literally instead of being read as a group reference.
        /// </summary>
        private static string ReplaceToken(string input, string pattern, string replacement, RegexOptions options)
        {
            return Regex.Replace(input, pattern, m => replacement, options);
        }

        private static bool IsNumericValue(object value)
        {
            return value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint
                || value is long || value is ulong || value is float || value is double || value is decimal;
        }

        private static string ToInlineValue(object value)
        {
            // Numbers are written bare in the invariant culture, so 1.5 stays 1.5, and every other
            // value becomes a quoted N'...' literal.
            return IsNumericValue(value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : "N'" + EscapeForSql(value.ToString()) + "'";
        }

        /// <summary>
        /// Generates a SqlParameter object based on the provided parameter type.
        /// </summary>
        /// <typeparam name="T">The type of the value parameter.</typeparam>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="value">The value of the parameter.</param>
        /// <param name="dbProvider">The database provider.</param>
        /// <returns>A SqlParameter object.</returns>
        public static SqlParameter GenerateQueryParameter<T>(string name, T value, DatabaseProvider dbProvider)
        {
            return GenerateQueryParameter<T>(name, value, EmptyValueHandling.None, null, dbProvider);
        }

        /// <summary>
        /// Generates a SqlParameter object based on the provided parameter type.
        /// </summary>
        /// <typeparam name="T">The type of the value parameter.</typeparam>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="value">The value of the parameter.</param>
        /// <param name="emptyValueHandling">The setting for handling empty strings.</param>
        /// <param name="dbProvider">The database provider.</param>
        /// <returns>A SqlParameter object.</returns>
        public static SqlParameter GenerateQueryParameter<T>(string name, T value, EmptyValueHandling emptyValueHandling, int? size, DatabaseProvider dbProvider)
        {
            // Only SQL Server gets a parameter. Every other provider gets null, so callers must
            // check the result.
            switch (dbProvider)
            {
                case DatabaseProvider.MSSQL:
                    // The empty-string rules apply only to strings, null ones included. Every
                    // other value falls through to a plain parameter with no explicit size.
                    if (value is string || typeof(T) == typeof(string))
                    {
                        switch (emptyValueHandling)
                        {
                            case EmptyValueHandling.NullOnNull:
                                // A null or "" string is turned into DBNull here.
                                if (string.IsNullOrEmpty(value as string))
                                {
                                    return new SqlParameter(name, DBNull.Value);
                                }
                                // A non-empty string leaves the inner switch and gets a parameter
                                // with no explicit size, unlike the default branch.
                                break;
                            case EmptyValueHandling.NullOnNullOrWhitespace:
                                if (string.IsNullOrWhiteSpace(value as string))
                                {
                                    return new SqlParameter(name, DBNull.Value);
                                }
                                break;
                            default:
                                // A missing size or a size of zero or less becomes int.MaxValue.
                                // For example, size 50 gives Size 50, and null or 0 gives
                                // int.MaxValue.
                                return new SqlParameter(name, value) { Size = (size ?? 0) > 0 ? size.Value : int.MaxValue };
                        }
                    }
                    return new SqlParameter(name, value);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Inserts SQL parameters into an SQL query for different database providers.
        /// </summary>
        /// <param name="sql">The SQL query.</param>
        /// <param name="sqlParameters">The list of SQL parameters.</param>
        /// <param name="dbProvider">The database provider.</param>
        /// <returns>The SQL query with parameters inserted.</returns>
        public static string InsertSqlParametersIntoSqlQuery(string sql, List<object> sqlParameters, DatabaseProvider dbProvider)
        {
            switch (dbProvider)
            {
                case DatabaseProvider.MSSQL:
                    // Parameters are replaced one after another in list order. The \b boundary
                    // stops a name such as @Id from matching inside a longer one such as @IdList.
                    for (int i = 0; i < sqlParameters.Count; i++)
                    {
                        // Every item must be a SqlParameter. Any other type throws
                        // InvalidCastException.
                        SqlParameter param = (SqlParameter)sqlParameters[i];
                        // The parameter name is used as a regex pattern. Any regex metacharacters
                        // in the name change what gets matched.
                        var token = param.ParameterName + @"\b";
                        if (param.Value == null || param.Value == DBNull.Value)
                        {
                            sql = ReplaceToken(sql, token, "NULL", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                            continue;
                        }
                        switch (param.DbType)
                        {
                            case System.Data.DbType.AnsiString:
                            case System.Data.DbType.Binary:
                            case System.Data.DbType.Guid:
                            case System.Data.DbType.Object:
                            case System.Data.DbType.String:
                            case System.Data.DbType.AnsiStringFixedLength:
                            case System.Data.DbType.StringFixedLength:
                            case System.Data.DbType.Xml:
                                sql = ReplaceToken(sql, token, param.Value is byte[] bytes ? "0x" + Convert.ToHexString(bytes) : "N'" + EscapeForSql(param.Value.ToString()) + "'", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                                break;
                            case System.Data.DbType.SByte:
                            case System.Data.DbType.Byte:
                                sql = ReplaceToken(sql, token, "'" + EscapeForSql(param.Value.ToString()) + "'", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                                break;
                            case System.Data.DbType.Boolean:
                                // Convert.ToBoolean accepts only "True" or "False" text. A value
                                // like 1 throws FormatException.
                                sql = ReplaceToken(sql, token, Convert.ToBoolean(param.Value.ToString()) ? "1" : "0", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                                break;
                            case System.Data.DbType.Currency:
                                sql = ReplaceToken(sql, token, "'" + EscapeForSql(Convert.ToString(param.Value, CultureInfo.InvariantCulture)) + "'", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                                break;
                            case System.Data.DbType.Date:
                            case System.Data.DbType.DateTime:
                            case System.Data.DbType.Time:
                            case System.Data.DbType.DateTime2:
                            case System.Data.DbType.DateTimeOffset:
                                // A DateTime is inlined in the fixed format of GenerateDbDate, and
                                // other values in the invariant culture.
                                sql = ReplaceToken(sql, token, "'" + (param.Value is DateTime date ? GenerateDbDate(date, dbProvider, CultureInfo.InvariantCulture) : EscapeForSql(Convert.ToString(param.Value, CultureInfo.InvariantCulture))) + "'", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                                break;
                            default:
                                sql = ReplaceToken(sql, token, ToInlineValue(param.Value), RegexOptions.IgnoreCase | RegexOptions.Singleline);
                                break;
                        }
                    }
                    return sql;
                default:
                    return sql;
            }
        }

        /// <summary>
        /// Inserts Dapper dynamic parameters into an SQL query for different database providers.
        /// </summary>
        /// <param name="sqlSB">The SQL query as a StringBuilder.</param>
        /// <param name="param">The dynamic parameters object.</param>
        /// <param name="dbProvider">The database provider.</param>
        /// <param name="includeComments">Indicates whether to include parameter as a comment.</param>
        /// <returns>The SQL query with dynamic parameters inserted.</returns>
        public static string InsertDapperDynamicParametersIntoSqlQuery(StringBuilder sqlSB, object param, DatabaseProvider dbProvider, bool includeComments = false)
        {
            return InsertDapperDynamicParametersIntoSqlQuery(sqlSB.ToString(), param, dbProvider, includeComments);
        }

        /// <summary>
        /// Inserts Dapper dynamic parameters into an SQL query for different database providers.
        /// </summary>
        /// <param name="sqlString">The SQL query as a string.</param>
        /// <param name="param">The dynamic parameters object.</param>
        /// <param name="dbProvider">The database provider.</param>
        /// <param name="includeComments">Indicates whether to include parameter as a comment.</param>
        /// <returns>The SQL query with dynamic parameters inserted.</returns>
        public static string InsertDapperDynamicParametersIntoSqlQuery(string sqlString, object param, DatabaseProvider dbProvider, bool includeComments = false)
        {
            // Any other object's public properties are read into a dictionary, so they become the
            // parameter names.
            var sqlParameters = param as DynamicParameters ?? new DynamicParameters(param is null or IEnumerable<KeyValuePair<string, object>> ? param
                : param.GetType().GetProperties().Where(x => x.GetIndexParameters().Length == 0).ToDictionary(x => x.Name, x => x.GetValue(param)));
            Dictionary<string, DbType> dbTypes = new();
            if (sqlParameters != null)
            {
                SqlMapper.IParameterLookup parameters = sqlParameters;
                // Reads the non-public "parameters" field to recover each parameter's DbType. If
                // that field is not found, only the runtime value type decides the formatting.
                FieldInfo? field = sqlParameters.GetType().GetField("parameters", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                {
                    foreach (DictionaryEntry sp in ((IDictionary)field.GetValue(sqlParameters)!))
                    {
                        try
                        {
                            // The leading '@' is trimmed so that keys match the names in
                            // ParameterNames.
                            var name = ((string?)sp.Value?.GetType().GetProperty("Name")?.GetValue(sp.Value))?.TrimStart('@');
                            var dbType = sp.Value?.GetType().GetProperty("DbType")?.GetValue(sp.Value);
                            // When the same name appears more than once, the first DbType wins. A
                            // null name throws in ContainsKey, and the catch below skips that
                            // entry.
                            if (dbType != null && !dbTypes.ContainsKey(name))
                            {
                                dbTypes.Add(name, (DbType)dbType);
                            }
                        }
                        catch
                        {
                            // An entry whose shape doesn't match is skipped, so that one parameter
                            // gets no DbType.
                            ;
                        }
                    }
                }
                foreach (string? p in sqlParameters.ParameterNames)
                {
                    object? pValue = null;
                    try
                    {
                        // A parameter whose value can't be read is treated as null and inlined as
                        // NULL.
                        pValue = parameters[p];
                    }
                    catch
                    {
                        ;
                    }
                    var pComment = includeComments ? " /* @" + p + " */ " : "";
                    try
                    {
                        if (pValue == null)
                        {
                            // The \b boundary stops @Id from matching inside @IdList. The name
                            // itself is not regex-escaped.
                            sqlString = ReplaceToken(sqlString, @"\@" + p + @"\b", pComment + "NULL", RegexOptions.Singleline);
                        }
                        else if (pValue.IsList())
                        {
                            if (pValue.GetType() == typeof(List<int>))
                            {
                                // SQL IN (....)
                                List<int> nums = ((IEnumerable)pValue).Cast<int>().ToList();
                                // An empty list becomes NULL, so that "IN @ids" turns into "IN
                                // NULL" rather than the invalid "IN ()". For example, [1,2] gives
                                // (1, 2).
                                sqlString = ReplaceToken(sqlString, @"\@" + p + @"\b", pComment +  (nums.Any() ? "(" + String.Join(", ", nums) + ")" : "NULL"), RegexOptions.Singleline);
                            }
                            else if (pValue.GetType() == typeof(List<long>))
                            {
                                // SQL IN (....)
                                List<long> nums = ((IEnumerable)pValue).Cast<long>().ToList();
                                sqlString = ReplaceToken(sqlString, @"\@" + p + @"\b", pComment + (nums.Any() ? "(" + String.Join(", ", nums) + ")" : "NULL"), RegexOptions.Singleline);
                            }
                            else
                            {
                                // SQL IN (....)
                                List<string> values = ((IEnumerable)pValue).Cast<string>().Select(s => s == null ? "NULL" : "N'" + EscapeForSql(s) + "'").ToList();
                                // Any other list is cast item by item to string. A list of
                                // non-strings, such as List<Guid>, throws here, and the catch
                                // below leaves the token unreplaced.
                                sqlString = ReplaceToken(sqlString, @"\@" + p + @"\b", pComment + (values.Any() ? "(" + String.Join(", ", values) + ")" : "NULL"), RegexOptions.Singleline);
                            }
                        }
                        else if ((dbTypes.ContainsKey(p) && (dbTypes[p] == System.Data.DbType.Date || dbTypes[p] == System.Data.DbType.Time || dbTypes[p] == System.Data.DbType.DateTime || dbTypes[p] == System.Data.DbType.DateTime2 || dbTypes[p] == System.Data.DbType.DateTimeOffset))
                        || pValue is DateTime)
                        {
                            // The cast needs an actual DateTime. A DateTimeOffset, or a string
                            // typed as a date, throws, and the token stays unreplaced.
                            sqlString = ReplaceToken(sqlString, @"\@" + p + @"\b", pComment + (pValue == null ? "NULL" : "'" + GenerateDbDate((DateTime)pValue, dbProvider, CultureInfo.InvariantCulture) + "'"), RegexOptions.Singleline);
                        }
                        else if ((dbTypes.ContainsKey(p) && (dbTypes[p] == System.Data.DbType.String || dbTypes[p] == System.Data.DbType.AnsiString || dbTypes[p] == System.Data.DbType.AnsiStringFixedLength || dbTypes[p] == System.Data.DbType.StringFixedLength || dbTypes[p] == System.Data.DbType.Object || dbTypes[p] == System.Data.DbType.Guid || dbTypes[p] == System.Data.DbType.Binary || dbTypes[p] == System.Data.DbType.Xml))
                            || pValue.GetType() == typeof(string))
                        {
                            sqlString = ReplaceToken(sqlString, @"\@" + p + @"\b", pComment + (pValue == null ? "NULL" : pValue is byte[] binary ? "0x" + Convert.ToHexString(binary) : "N'" + EscapeForSql(pValue.ToString()) + "'"), RegexOptions.Singleline);
                        }
                        else if ((dbTypes.ContainsKey(p) && (dbTypes[p] == System.Data.DbType.SByte || dbTypes[p] == System.Data.DbType.Byte || dbTypes[p] == System.Data.DbType.Currency))
                            || pValue is byte[])
                        {
                            sqlString = ReplaceToken(sqlString, @"\@" + p + @"\b", pComment + (pValue is byte[] bytes ? "0x" + Convert.ToHexString(bytes) : "'" + EscapeForSql(Convert.ToString(pValue, CultureInfo.InvariantCulture)) + "'"), RegexOptions.Singleline);
                        }
                        else if ((dbTypes.ContainsKey(p) && dbTypes[p] == System.Data.DbType.Boolean)
                            || pValue is bool)
                        {
                            // Bool becomes the bit literals 1 and 0.
                            sqlString = ReplaceToken(sqlString, @"\@" + p + @"\b", pComment + (pValue == null ? "NULL" : Convert.ToBoolean(pValue.ToString()) ? "1" : "0"), RegexOptions.Singleline);
                        }
                        else if ((dbTypes.ContainsKey(p) && (dbTypes[p] == System.Data.DbType.Decimal || dbTypes[p] == System.Data.DbType.Single || dbTypes[p] == System.Data.DbType.Double || dbTypes[p] == System.Data.DbType.Int16 || dbTypes[p] == System.Data.DbType.Int32 || dbTypes[p] == System.Data.DbType.Int64 || dbTypes[p] == System.Data.DbType.UInt16 || dbTypes[p] == System.Data.DbType.UInt32 || dbTypes[p] == System.Data.DbType.UInt64 || dbTypes[p] == System.Data.DbType.VarNumeric))
                            || pValue.IsNumeric())
                        {
                            sqlString = ReplaceToken(sqlString, @"\@" + p + @"\b", pComment + (pValue == null ? "NULL" : ToInlineValue(pValue) ?? ""), RegexOptions.Singleline);
                        }
                        else
                        {
                            sqlString = ReplaceToken(sqlString, @"\@" + p + @"\b", pComment + (pValue == null ? "NULL" : ToInlineValue(pValue) ?? ""), RegexOptions.Singleline);
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure while formatting one parameter leaves its @name token in the
                        // SQL and moves on to the next parameter.
                        ;
                    }
                }
            }
            return sqlString;
        }
    }
}
