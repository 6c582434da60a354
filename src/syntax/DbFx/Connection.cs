/*
 * Creates and opens SQL Server, PostgreSQL and MySQL connections chosen by a provider name. It
 * also parses connection strings into ConnectionStringProperties, rebuilds provider-specific
 * strings from them, and turns database exceptions into readable text or log entries.
 * ExtractPropertiesFromConnectionString decides the provider from the DbProvider pair inside the
 * Application Name parameter, or from the name it is given, or by guessing from the data source.
 * GetDatabaseProvider maps that name to the enum, and RebuildConnectionString uses the enum to
 * pick which keys to write. GetConnectionConfigurationFromConnectionString runs the extraction and
 * renders the result as JSON text. HandleException logs a failed query and returns either a
 * default or a newly created T.
 */
using System;
using System.Data;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using MySql.Data.MySqlClient;
using Npgsql;
using Serilog;
using System.Linq;
using syntax.DbFx.Logging;
using static syntax.FxDependencies.DbFxExtensions;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Threading.Tasks;
using Serilog.Context;
using System.Collections.Generic;

namespace syntax.DbFx
{
    /// <summary>
    /// Static so that TryOpenConnection and HandleException can act as extension methods on
    /// IDbConnection and Exception.
    /// </summary>
    public static class Connection
    {
        private const DatabaseProvider DefaultDatabaseProvider = DatabaseProvider.MSSQL;

        /// <summary>
        /// Opens the connection synchronously before returning it; the caller owns the connection
        /// and must dispose it.
        /// </summary>
        public static IDbConnection CreateOpenDbConnection(string connectionProviderName, string sqlConnectionString)
        {
            return CreateDbConnection(connectionProviderName, sqlConnectionString, true);
        }

        /// <summary>
        /// A connection is created closed unless openConnection is true; the caller owns the
        /// connection and must dispose it.
        /// </summary>
        public static IDbConnection CreateDbConnection(string connectionProviderName, string sqlConnectionString, bool openConnection = false)
        {
            // The provider name must not be null, because ToLower is called on it directly. For
            // example, "PostgreSQL" lowercases to "postgresql" and gets an NpgsqlConnection.
            switch (connectionProviderName.ToLower())
            {
                case "pgsql":
                case "postgres":
                case "postgresql":
                    var npgsqlConnection = new NpgsqlConnection(sqlConnectionString);
                    if (openConnection) npgsqlConnection.Open();
                    return npgsqlConnection;

                case "mysql":
                    var mySqlConnection = new MySqlConnection(sqlConnectionString);
                    if (openConnection) mySqlConnection.Open();
                    return mySqlConnection;

                case "system.data.sqlclient":
                case "sqlclient":
                // Any name not listed above falls through to SqlConnection, including "mssql",
                // "db2" and misspellings.
                default:
                    var sqlConnection = new SqlConnection(sqlConnectionString);
                    if (openConnection) sqlConnection.Open();
                    return sqlConnection;
            }
        }

        /// <summary>
        /// Async counterpart that always opens the connection; it matches names the same way, and a
        /// null name throws before any connection is created.
        /// </summary>
        public static async Task<IDbConnection> OpenDbConnectionAsync(string connectionProviderName, string sqlConnectionString)
        {
            switch (connectionProviderName.ToLower())
            {
                case "pgsql":
                case "postgres":
                case "postgresql":
                    var npgsqlConnection = new NpgsqlConnection(sqlConnectionString);
                    await npgsqlConnection.OpenAsync();
                    return npgsqlConnection;

                case "mysql":
                    var mySqlConnection = new MySqlConnection(sqlConnectionString);
                    await mySqlConnection.OpenAsync();
                    return mySqlConnection;

                case "system.data.sqlclient":
                case "sqlclient":
                default:
                    var sqlConnection = new SqlConnection(sqlConnectionString);
                    await sqlConnection.OpenAsync();
                    return sqlConnection;
            }
        }

        /// <summary>
        /// The null-conditional call means a null name reaches the default case and yields MSSQL.
        /// Unlike CreateDbConnection, this method also recognises the DB2 names and "mssql"; for
        /// example, "IBMDADB2" gives DatabaseProvider.DB2.
        /// </summary>
        public static DatabaseProvider GetDatabaseProvider(string dbProviderName)
        {
            switch (dbProviderName?.ToLower())
            {
                case "ibmdadb2":
                case "db2":
                    return DatabaseProvider.DB2;

                case "mysql":
                    return DatabaseProvider.MySql;

                case "postgres":
                case "pgsql":
                case "postgresql":
                    return DatabaseProvider.PostgreSql;

                case "mssql":
                case "system.data.sqlclient":
                case "sqlclient":
                    return DatabaseProvider.MSSQL;

                default:
                    return DatabaseProvider.MSSQL;
            }
        }

        /// <summary>
        /// Any exception raised while parsing is logged with the password masked, and an empty
        /// ConnectionStringProperties is returned instead of the exception being thrown.
        /// </summary>
        public static ConnectionStringProperties ExtractPropertiesFromConnectionString(string connectionName, string dbProviderName, string connectionString)
        {
            // Starts as the argument; each provider branch falls back to its own literal name only
            // when AsNullIfEmptyString yields null for the argument.
            var providerName = dbProviderName;
            try
            {
                SqlConnectionStringBuilder csb = null;
                // These start as "", but TryGetValue sets its out value to null when a key is
                // missing, so they can end up null.
                string userid = "", datasource = "", password = "", database = "";
                // Encryption and certificate trust stay null unless the string sets them, so a
                // rebuilt string leaves them to the driver's defaults.
                bool? integratedSecurity = null, encryptConnection = null, trustServerCertificate = null;
                // Zero means "not set" for both values; at the end, any timeout below 1 is stored
                // as "0".
                int port = 0, connectTimeout = 0;

                // The lookups below use exact-case keys. A null string makes the ContainsKey call
                // throw, and so does a segment without '=' or a duplicate key; all of these reach
                // the catch and give empty properties.
                var csProps = ConnectionStringProperties.GetPropertiesFromConnectionString(connectionString);
                Dictionary<string, string> appNameCustomProperties = null;
                // The "Application Name=" prefix is added back so that ApplicationNameToDictionary
                // can find the value again through GetPropertyValueFromConnectionString.
                if (csProps.ContainsKey("Application Name"))
                    appNameCustomProperties = ConnectionStringProperties.ApplicationNameToDictionary("Application Name=" + csProps["Application Name"]);
                else if (!string.IsNullOrEmpty(dbProviderName))
                {
                    // With no Application Name present, the given provider name becomes the
                    // DbProvider pair. It then drives the switch below and is written back out by
                    // RebuildConnectionString.
                    csProps.Add("Application Name", $"DbProvider={dbProviderName}");
                    appNameCustomProperties = new Dictionary<string, string> { { "DbProvider", dbProviderName } };
                }

                // An unrecognised DbProvider value matches no case, which leaves every field at
                // its initial value. If the Application Name has no DbProvider pair, control goes
                // to the else-if branch instead.
                if (appNameCustomProperties != null && appNameCustomProperties.ContainsKey("DbProvider"))
                {
                    var dbProvider = appNameCustomProperties["DbProvider"].ToLower();
                    switch (dbProvider)
                    {
                        case "mysql":
                            // MySQL values are read from the exact keys "User", "Password",
                            // "Database", "Server" and "Port".
                            providerName = dbProviderName.AsNullIfEmptyString() ?? "MySql";
                            csProps.TryGetValue("User", out userid);
                            csProps.TryGetValue("Password", out password);
                            csProps.TryGetValue("Database", out database);
                            csProps.TryGetValue("Server", out datasource);
                            // Convert.ToInt32 throws on a non-numeric port, and the outer catch
                            // then returns empty properties.
                            port = csProps.ContainsKey("Port") ? Convert.ToInt32(csProps["Port"]) : 0;
                            break;

                        case "ibmdadb2":
                        case "db2":
                            // DB2 strings are parsed by SqlConnectionStringBuilder, so any keyword
                            // that builder rejects throws and ends in the catch.
                            csb = new SqlConnectionStringBuilder(connectionString);
                            userid = csb.UserID;
                            datasource = csb.DataSource;
                            password = csb.Password;
                            providerName = dbProviderName.AsNullIfEmptyString() ?? "IBMDADB2";
                            database = csb.InitialCatalog;
                            integratedSecurity = csb.IntegratedSecurity;
                            connectTimeout = csb.ConnectTimeout;
                            break;

                        case "system.data.sqlclient":
                        case "sqlclient":
                        case "mssql":
                            // Encrypt and TrustServerCertificate are read from the raw pairs
                            // rather than from the builder, so that a missing key stays null
                            // instead of taking the builder's default.
                            csb = new SqlConnectionStringBuilder(connectionString);
                            userid = csb.UserID;
                            datasource = csb.DataSource;
                            password = csb.Password;
                            providerName = dbProviderName.AsNullIfEmptyString() ?? "System.Data.SqlClient";
                            database = csb.InitialCatalog;
                            integratedSecurity = csb.IntegratedSecurity;
                            connectTimeout = csb.ConnectTimeout;
                            // Only "true", in any letter case, sets the flag; any other non-blank
                            // value, such as "yes", gives false.
                            csProps.TryGetValue("TrustServerCertificate", out var trustServerCertString);
                            if (!string.IsNullOrWhiteSpace(trustServerCertString))
                            {
                                trustServerCertificate = trustServerCertString.Equals("true", StringComparison.OrdinalIgnoreCase);
                            }

                            // This key is looked up with its exact spelling "Encrypt"; the same
                            // rule as above maps the value to true or false.
                            csProps.TryGetValue("Encrypt", out var encryptString);
                            if (!string.IsNullOrWhiteSpace(encryptString))
                            {
                                encryptConnection = encryptString.Equals("true", StringComparison.OrdinalIgnoreCase);
                            }

                            break;

                        case "postgres":
                        case "pgsql":
                        case "postgresql":
                            providerName = dbProviderName.AsNullIfEmptyString() ?? "PostgreSql";
                            // PostgreSQL values are read from the exact keys "Host", "Port",
                            // "Username", "Password", "Database", "Timeout", "SSL Mode" and "Trust
                            // Server Certificate".
                            csProps.TryGetValue("Host", out var pgDataSource);
                            csProps.TryGetValue("Port", out var pgPort);
                            csProps.TryGetValue("Username", out userid);
                            csProps.TryGetValue("Password", out password);
                            csProps.TryGetValue("Database", out database);
                            csProps.TryGetValue("Timeout", out var timeoutString);
                            csProps.TryGetValue("SSL Mode", out var sslMode);
                            csProps.TryGetValue("Trust Server Certificate", out var trustServerCertStr);
                            if (!string.IsNullOrWhiteSpace(sslMode))
                            {
                                // "Require", "VerifyCA" and "VerifyFull" count as encrypted, and
                                // the Verify modes do not trust the server certificate unless
                                // told to below. Other SSL modes such as "Prefer" map to false,
                                // and RebuildConnectionString then writes them out as "Disable".
                                var verify = sslMode.StartsWith("Verify", StringComparison.OrdinalIgnoreCase);
                                encryptConnection = verify || sslMode.Equals("Require", StringComparison.OrdinalIgnoreCase);
                                if (verify) trustServerCertificate = false;
                            }

                            if (!string.IsNullOrWhiteSpace(trustServerCertStr))
                            {
                                // This runs after the SSL Mode check, so an explicit value here
                                // overrides the false set by a Verify mode.
                                trustServerCertificate = trustServerCertStr.Equals("true", StringComparison.OrdinalIgnoreCase);
                            }

                            if (!string.IsNullOrWhiteSpace(timeoutString))
                            {
                                // If parsing fails, TryParse sets connectTimeout back to 0.
                                int.TryParse(timeoutString.Trim(), out connectTimeout);
                            }

                            if (!string.IsNullOrWhiteSpace(pgPort))
                            {
                                int.TryParse(pgPort.Trim(), out port);
                            }

                            if (!string.IsNullOrEmpty(pgDataSource))
                            {
                                // Empty segments are removed and the rest is joined again with
                                // ":", so "db::5432" becomes "db:5432". An explicit Port key wins
                                // over the port in the host. A non-numeric host suffix gives no port.
                                var parts = pgDataSource.Split(CharsColon, StringSplitOptions.RemoveEmptyEntries);
                                datasource = string.Join(":", parts);
                                // For example, "Host=db:5433" with no Port key gives datasource
                                // "db:5433" and port 5433.
                                port = port > 0 ? port : parts.Length>1 && int.TryParse(parts[1], out var hostPort)? hostPort:0;
                            }

                            break;
                    }
                }
                //Try auto identificate the provider based on the csb DataSource and with a fallback: "System.Data.SqlClient".
                else if (string.IsNullOrEmpty(providerName))
                {
                    // Runs only when the Application Name has no DbProvider pair and no provider
                    // name was passed in; the string is then read as a SQL Server string.
                    csb = new SqlConnectionStringBuilder(connectionString);
                    userid = csb.UserID;
                    datasource = csb.DataSource;
                    password = csb.Password;
                    database = csb.InitialCatalog;
                    integratedSecurity = csb.IntegratedSecurity;
                    connectTimeout = csb.ConnectTimeout;
                    // The match is case-insensitive through ToUpper. If neither marker is found,
                    // providerName and the custom properties stay unset, and GetDatabaseProvider
                    // then chooses MSSQL.
                    if (csb.DataSource.ToUpper().Contains("MSSQL"))
                    {
                        providerName = "System.Data.SqlClient";
                        appNameCustomProperties = new Dictionary<string, string> { { "DbProvider", "MsSql" } };
                    }
                    else if (csb.DataSource.ToUpper().Contains("IBMDADB2"))
                    {
                        providerName = "IBMDADB2";
                        appNameCustomProperties = new Dictionary<string, string> { { "DbProvider", "IBMDADB2" } };
                    }
                }

                // IntegratedSecurity becomes the string "true" or "false", with null counted as
                // false; the nullable encryption flags are copied through unchanged.
                var properties = new ConnectionStringProperties
                {
                    ConnectionName = connectionName,
                    ProviderName = providerName,
                    DatabaseProvider = GetDatabaseProvider(providerName),
                    Server = datasource,
                    Port = port,
                    UserID = userid,
                    Password = password,
                    Database = database,
                    IntegratedSecurity = (integratedSecurity ?? false) ? "true" : "false",
                    ConnectTimeout = connectTimeout < 1 ? "0" : connectTimeout.ToString(),
                    EncryptConnection = encryptConnection,
                    TrustServerCertificate = trustServerCertificate,
                };
                // The dictionary is copied into a case-insensitive one; a null or empty dictionary
                // leaves ApplicationNameCustomProperties null.
                properties.SetApplicationNameCustomProperties(appNameCustomProperties);
                return properties;
            }
            catch (Exception ex)
            {
                // providerName may already have been replaced by a branch's literal name when the
                // error is logged.
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}\nConnectionName: {ConnectionName}\nDatabaseProviderName: {DatabaseProviderName}\nConnectionString: {ConnectionString}",
                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, 
                    connectionName, providerName, MaskPassword(connectionString));
                return new ConnectionStringProperties();
            }
        }

        /// <summary>
        /// For example, "Server=a;Pwd = x" becomes "Server=a;Pwd=*****". The captured key keeps its
        /// original case, and everything up to the next ';' is replaced.
        /// </summary>
        private static string MaskPassword(string connectionString) =>
            connectionString == null ? null : Regex.Replace(connectionString, @"(password|pwd)\s*=[^;]*", "$1=*****", RegexOptions.IgnoreCase);

        /// <summary>
        /// Reconstruct a SQL connection string based on the property values contained in a ConnectionStringProperties object
        /// </summary>
        /// <param name="csp"></param>
        /// <returns></returns>
        public static string RebuildConnectionString(ConnectionStringProperties csp)
        {
            // Pairs are added only for non-empty values, in a fixed order per provider, and joined
            // with "; ".
            var props = new List<string>();
            if (!string.IsNullOrEmpty(csp.Database))
            {
                props.Add("Database=" + csp.Database);
            }

            if (!string.IsNullOrEmpty(csp.IntegratedSecurity))
            {
                // This is written before the provider switch, so MySQL and PostgreSQL strings also
                // get "Integrated Security=false" when the extracted value is "false".
                props.Add("Integrated Security=" + csp.IntegratedSecurity.ToLower());
            }

            switch (csp.DatabaseProvider)
            {
                case DatabaseProvider.PostgreSql:
                    // For example, Server "db" with Port 5432 writes "Host=db:5432" and then also
                    // "Port=5432"; a Server that already contains ':' gets neither addition.
                    if (!string.IsNullOrEmpty(csp.Server))
                    {
                        //Host=localhost:5432
                        props.Add("Host=" + csp.Server + (!csp.Server.Contains(":") && csp.Port > 0 ? $":{csp.Port}" : ""));
                    }

                    // This check reads Server without a null test, so Server must be non-null
                    // whenever the provider is PostgreSQL.
                    if (!csp.Server.Contains(":") && csp.Port > 0)
                    {
                        props.Add($"Port={csp.Port}");
                    }
                    if (!string.IsNullOrEmpty(csp.UserID))
                    {
                        props.Add($"Username={csp.UserID}");
                    }

                    if (!string.IsNullOrEmpty(csp.Password))
                    {
                        props.Add($"Password={csp.Password}");
                    }

                    // Convert.ToInt32 needs a numeric ConnectTimeout;
                    // ExtractPropertiesFromConnectionString always stores digits.
                    if (!string.IsNullOrEmpty(csp.ConnectTimeout) && Convert.ToInt32(csp.ConnectTimeout) > 0)
                    {
                        props.Add($"Timeout={csp.ConnectTimeout}");
                    }

                    // For example, Encrypt true with Trust true gives "Require", Encrypt true with
                    // Trust false or null gives "VerifyFull", and Encrypt false gives "Disable".
                    if (csp.EncryptConnection.HasValue)
                    {
                        // Npgsql only accepts Require with a trusted certificate, so an
                        // encrypted connection that validates the certificate is VerifyFull.
                        props.Add($"SSL Mode={(csp.EncryptConnection.Value ? csp.TrustServerCertificate == true ? "Require" : "VerifyFull" : "Disable")}");
                    }
                    if (csp.TrustServerCertificate.HasValue)
                    {
                        props.Add($"Trust Server Certificate={csp.TrustServerCertificate.Value.ToString().ToLower()}");
                    }

                    if (csp.ApplicationNameCustomProperties != null && csp.ApplicationNameCustomProperties.Any())
                    {
                        // The pairs are joined with " | " and written without quotes, DbProvider
                        // included, so extracting the rebuilt string finds the same provider
                        // again.
                        props.Add("Application Name=" + csp.GetApplicationNameCustomPropertiesAsString(includeApplicationNameProperty: false));
                    }
                    break;

                // MySQL strings get no encryption, certificate or Application Name keys.
                case DatabaseProvider.MySql:
                    if (!string.IsNullOrEmpty(csp.Server))
                    {
                        props.Add("Server=" + csp.Server);
                    }

                    if (csp.Port > 0)
                    {
#pragma warning disable S2077 // Formatting SQL queries is security-sensitive
                        props.Add($"Port={csp.Port}");
#pragma warning restore S2077 // Formatting SQL queries is security-sensitive
                    }

                    if (!string.IsNullOrEmpty(csp.UserID))
                    {
                        props.Add("User=" + csp.UserID);
                    }

                    if (!string.IsNullOrEmpty(csp.Password))
                    {
                        props.Add("Password=" + csp.Password);
                    }

                    if (!string.IsNullOrEmpty(csp.ConnectTimeout) && Convert.ToInt32(csp.ConnectTimeout) > 0)
                    {
                        props.Add("Timeout=" + csp.ConnectTimeout);
                    }

                    break;

                // Also handles DB2 and any other enum value, so these providers share SQL Server
                // keywords apart from the user key.
                case DatabaseProvider.MSSQL:
                default:
                    if (!string.IsNullOrEmpty(csp.Server))
                    {
                        props.Add("Server=" + csp.Server);
                    }

                    if (!string.IsNullOrEmpty(csp.UserID))
                    {
                        // DB2 gets "UID"; all other providers in this branch get "User ID".
                        if (csp.DatabaseProvider == DatabaseProvider.DB2) props.Add($"UID={csp.UserID}");
                        else props.Add("User ID=" + csp.UserID);
                    }

                    if (!string.IsNullOrEmpty(csp.Password))
                    {
                        // The password is written as "PWD" for every provider in this branch.
                        props.Add("PWD=" + csp.Password);
                    }

                    if (!string.IsNullOrEmpty(csp.ConnectTimeout) && Convert.ToInt32(csp.ConnectTimeout) > 0)
                    {
                        props.Add("Connect Timeout=" + csp.ConnectTimeout);
                    }

                    if (csp.EncryptConnection.HasValue)
                    {
                        props.Add("Encrypt=" + csp.EncryptConnection.Value.ToString().ToLower());
                    }
                    if (csp.TrustServerCertificate.HasValue)
                    {
                        props.Add("TrustServerCertificate=" + csp.TrustServerCertificate.Value.ToString().ToLower());
                    }

                    if (csp.ApplicationNameCustomProperties != null && csp.ApplicationNameCustomProperties.Any())
                    {
                        props.Add("Application Name=" + csp.GetApplicationNameCustomPropertiesAsString(includeApplicationNameProperty: false));
                    }

                    break;
            }

            // An object with no values set yields an empty string.
            return string.Join("; ", props);
        }

        /// <summary>
        /// The output is JSON text with the password in clear, plus the original connection string.
        /// </summary>
        public static string GetConnectionConfigurationFromConnectionString(string sqlConnectionName, string sqlConnectionString, bool convertToSingleLine = false)
        {
            // Passing a null provider name means the provider comes from the Application Name's
            // DbProvider pair or the data-source guess. If extraction fails, the empty properties
            // still render, with integratedSecurity false and connectTimeout 0.
            var cp = ExtractPropertiesFromConnectionString(sqlConnectionName, null, sqlConnectionString);

            // Values are escaped for JSON, so a quote or backslash in any of them, such as the
            // server of a named instance, stays valid. The password is written in clear text.
            static string Json(string value) => JsonEncodedText.Encode(value ?? "").Value;
            // Port and both nullable flags are written as quoted strings; a flag renders as ""
            // when null and as "True" or "False" otherwise. integratedSecurity is written as a
            // bare lowercase literal.
            string configText = $@"{{
				""source"": """",
				""resourceOwnerID"": 0,
				""dbProvider"": ""{Json(cp.ProviderName)}"",
				""server"": ""{Json(cp.Server)}"",
				""database"": ""{Json(cp.Database)}"",
				""port"": ""{cp.Port}"",
				""integratedSecurity"": {Convert.ToBoolean(cp.IntegratedSecurity).ToString().ToLower()},
				""dbSchema"": null,
				""connectTimeout"": {(String.IsNullOrEmpty(cp.ConnectTimeout) ? 0 : Convert.ToInt32(cp.ConnectTimeout))},
				""userID"": ""{Json(cp.UserID)}"",
				""encryptConnection"": ""{cp.EncryptConnection}"",
				""trustServerCertificate"": ""{cp.TrustServerCertificate}"",
				""password"": ""{Json(cp.Password)}"",
				""comment"": null,
				""connectionString"": ""{Json(sqlConnectionString)}""
			}}";
            // Only line breaks are removed; the tab indentation from the verbatim string stays in
            // the single-line output.
            return convertToSingleLine ? Regex.Replace(configText, @"\r?\n|\r", "", RegexOptions.Singleline) : configText;
        }

        /// <summary>
        /// Sets isSqlException and dbType, and returns one text block per database error, or the
        /// plain message for any other exception.
        /// </summary>
        public static string ExtractDbErrorsFromException(Exception exception, out bool isSqlException, out string dbType)
        {
            var sbuilder = new StringBuilder();
            bool isDB2 = false, isPostgres = false, isMySql = false;

            isSqlException = false;
            dbType = string.Empty;
            try
            {
                // exception must not be null; the catch below also reads exception.Message.
                var exType = exception.GetType();
                // Npgsql's exceptions, such as PostgresException, derive from NpgsqlException. The
                // other two types are sealed.
                isMySql = exType == typeof(MySqlException);
                isPostgres = exception is NpgsqlException;
                isSqlException = exType == typeof(SqlException);
                if (isSqlException || isPostgres || isMySql)
                {
                    // The checks give Postgres precedence, then MySql, then MSSQL; the label
                    // written into the text is the same string the switch tests.
                    dbType = isDB2 ? "DB2" : isPostgres ? "Postgres" : isMySql ? "MySql" : "MSSQL";

                    switch (dbType)
                    {
                        case "Postgres":
                            var pgErr = (NpgsqlException)exception;
                            // The regex deletes runs of two or more spaces or tabs, which strips
                            // the indentation but also squeezes such runs inside the message. Line
                            // and SqlState are fixed at -1 for PostgreSQL and MySQL.
                            sbuilder.AppendLine(
                                Regex.Replace($@"
								{dbType} error index #1:
								Message: {pgErr.Message}
								ErrorCode: {pgErr.ErrorCode}
								Source: {pgErr.Source}
								Line: -1
								SqlState: -1)"
									, @"[ \t]{2,}", ""));
                            break;

                        case "MySql":
                            var myErr = (MySqlException)exception;
                            sbuilder.AppendLine(
                                Regex.Replace($@"
								{dbType} error index #1:
								Message: {myErr.Message}
								ErrorCode: {myErr.Number}
								Source: {myErr.Source}
								Line: -1
								SqlState: -1)"
                                    , @"[ \t]{2,}", ""));
                            break;

                        case "DB2":
                        case "MSSQL":
                        default:
                            var sqlErr = (SqlException)exception;
                            // Writes one block for each SqlError, with a zero-based index, in the
                            // order the Errors collection holds them.
                            for (var i = 0; i < sqlErr.Errors.Count; i++)
                            {
                                var err = sqlErr.Errors[i];
                                sbuilder.AppendLine(Regex.Replace($@"
										{dbType} error index #{i}:
										Message: {err.Message}
										ErrorCode: {err.Number}
										Source: {err.Source}
										Line: {err.LineNumber}
										SqlState: {err.State}
									)"
                                    , @"[ \t]{2,}", ""));
                            }
                            break;
                    }
                }
                else
                {
                    // Any other exception yields only its message; isSqlException stays false and
                    // dbType stays empty.
                    sbuilder.AppendLine(exception.Message);
                }

                return sbuilder.ToString();
            }
            catch (Exception ex)
            {
                // If formatting fails, the failure is logged and a text naming both messages is
                // returned, so the caller still gets a string.
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}",
                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().Name,
                    exception.Message);
                return "Error in ExtractDbErrorsFromException.\n" +
                       $"Exception in this method: {ex.Message}\n" +
                       $"Original exception: {exception.Message}";
            }
        }

        /// <summary>
        /// Opens only a Closed connection; a null, already open or Broken connection is left
        /// untouched.
        /// </summary>
        public static void TryOpenConnection(this IDbConnection conn)
        {
            if (conn != null && conn.State == ConnectionState.Closed)
            {
                conn.Open();
            }
        }

        /// <summary>
        /// Passes the connection string on; a null connection gives a null string.
        /// </summary>
        public static T HandleException<T>(this Exception e, IDbConnection conn, string sqlString, object param, bool returnNullOnEmpty = false, bool rethrowException = false, string reason = null)
                    => HandleException<T>(e, conn?.ConnectionString, sqlString, param, returnNullOnEmpty, rethrowException, reason);


        public static T HandleException<T>(this Exception e, string sqlConnectionString, string sqlString, object param, bool returnNullOnEmpty = false, bool rethrowException = false, string reason = null)
        {
            // When rethrowException is true, the exception is thrown before anything is logged.
            if (rethrowException) throw e;
            var sqlProps = new SqlConnectionLogProperties("DefaultLog", LogTarget.None,
                sqlString, param, sqlConnectionString);

            // The log properties are attached to the log context for this one entry only, because
            // disposing the pushed property removes it again.
            using (LogContext.PushProperty("LogProperties", sqlProps, true))
            {
                // The query is cut to 50 characters plus "..." and then runs of whitespace are
                // collapsed, so a 120-character query logs as 50 characters plus "...". A
                // non-empty reason is appended as ". Hint: " followed by the reason.
                Log.Error(e, "SQL Error in {Class}::{Method} querying {DB}: \"{SqlQueryShort}\"{Reason}",
                    MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, sqlProps.SqlServer + @"\" + sqlProps.SqlDatabase,
                    Regex.Replace(sqlProps.SqlQuery.Length > 50 ? sqlProps.SqlQuery.Substring(0, 50) + "..." : sqlProps.SqlQuery, @"\s+", " "),
                    string.IsNullOrEmpty(reason) ? string.Empty : ". Hint: " + reason);
            }

            // default gives null for reference types. Otherwise T must have a public parameterless
            // constructor or be a value type, because Activator.CreateInstance throws for types
            // such as string.
            return returnNullOnEmpty ? default : (T)Activator.CreateInstance(typeof(T));
        }
    }
}
