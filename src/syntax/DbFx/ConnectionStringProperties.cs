using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using syntax.FxDependencies;
using static syntax.FxDependencies.DbFxExtensions;

namespace syntax.DbFx
{
    public class ConnectionStringProperties
    {
        public string ConnectionName { get; set; }

        public DatabaseProvider DatabaseProvider { get; set; }

        /// <summary>
        /// If you don't specify a Database Provider (IBMDADB2 or System.Data.SqlClient/SqlClient), the driver will try to guess it based on parameter DataSource. If DataSource contains "IBMDADB2", will use IBM provider. Otherwise, it will try to use System.Data.SqlClient
        /// </summary>
        public string ProviderName { get; set; }

        public string Server { get; set; }

        public string Database { get; set; }

        public int Port { get; set; }

        public string UserID { get; set; }

        public string IntegratedSecurity { get; set; }

        public string Password { get; set; }

        public string ConnectTimeout { get; set; }

        /// <summary>
        /// Null, as ExtractPropertiesFromConnectionString leaves them when the connection string
        /// does not set them, so RebuildConnectionString leaves them to the driver.
        /// </summary>
        public bool? EncryptConnection { get; set; }

        public bool? TrustServerCertificate { get; set; }

        /// <summary>
        /// Instead of setting the entire Application Name connection string parameter with semicolon characters and all, we will only leave pipe-separated key=value pairs,
        /// like example:
        /// "Application Name=My Client|Origin=Web-Site|DbProvider=System.Data.SqlClient". 
        /// Here, the pairs: {"Application Name", "My Client"}, {"Origin", "Web-Site"} and {"DbProvider", "System.Data.SqlClient"} will define
        /// a case-insensitive Dictionary {string key = string value }
        /// </summary>
        public Dictionary<string, string> ApplicationNameCustomProperties { get; private set; }

        public ConnectionStringProperties()
        {
        }

        /// <summary>
        /// Sets the "ApplicationNameCustomProperties" using dictionary of key/pair string values
        /// </summary>
        /// <returns>The application name custom properties.</returns>
        /// <param name="connectionStringOrApplicationName">Connection string or application name.</param>
        public Dictionary<string, string> SetApplicationNameCustomProperties(string connectionStringOrApplicationName)
        {
            // A blank input returns null and leaves the current ApplicationNameCustomProperties as
            // it is.
            if (string.IsNullOrWhiteSpace(connectionStringOrApplicationName))
                return null;

            return ApplicationNameCustomProperties = ApplicationNameToDictionary(connectionStringOrApplicationName);
        }

        /// <summary>
        /// Sets the application name custom properties.
        /// </summary>
        /// <returns>The application name custom properties.</returns>
        /// <param name="dict">Dictionary.</param>
        public Dictionary<string, string> SetApplicationNameCustomProperties(Dictionary<string, string> dict)
        {
            // A null or empty dict returns null and keeps the previous value, so this method
            // cannot clear the property.
            if (dict == null || !dict.Any())
            {
                return null;
            }
            else
            {
                // The dictionary is copied so that later lookups ignore case, as they do for the
                // parsed form.
                return ApplicationNameCustomProperties = new Dictionary<string, string>(dict, System.StringComparer.OrdinalIgnoreCase);
            }
        }

        public string GetApplicationNameCustomPropertiesAsString(bool includeApplicationNameProperty = false)
        {
            string appNameAsString;
            if (ApplicationNameCustomProperties != null)
            {
                // Each pair is written as "k=v | " and the last three characters are cut off. For
                // example {A:1, B:2} becomes "A=1 | B=2". An empty dictionary makes ToString(0,
                // -3) throw, but the Set methods never store one.
                appNameAsString = ApplicationNameCustomProperties.Aggregate(new StringBuilder(), (sb, x) => sb.Append($"{x.Key}={x.Value} | "), sb => sb.ToString(0, sb.Length - 3));
            }
            else
            {
                appNameAsString = null;
            }

            if (!includeApplicationNameProperty)
                return appNameAsString;

            // The value is wrapped in quotes here, and the other branch returns the raw, unquoted
            // value. When there are no properties this returns "" rather than null.
            return !string.IsNullOrWhiteSpace(appNameAsString) ? $"Application Name=\"{appNameAsString}\"" : string.Empty;
        }

        /// <summary>
        /// Converts the "Application Name" parameter (pipe-separated key=value pairs) into a case-insensitive dictionary
        /// </summary>
        /// <returns>The dictionary, or null when there is nothing to convert.</returns>
        /// <param name="connectionStringOrApplicationName">Connection string or application name.</param>
        public static Dictionary<string, string> ApplicationNameToDictionary(string connectionStringOrApplicationName)
        {
            if (string.IsNullOrWhiteSpace(connectionStringOrApplicationName))
                return null;

            var appName = GetPropertyValueFromConnectionString(connectionStringOrApplicationName, "Application Name");
            // Each pair is split on every '=', so only the first two pieces are kept, and a piece
            // without '=' is the plain client name under the key "Application Name". A repeated
            // key throws from ToDictionary. For "Application Name=My Client|B=2" the result is
            // {Application Name:My Client, B:2}, compared case-insensitively.
            return appName.Split(CharsPipe, StringSplitOptions.RemoveEmptyEntries).AsNullIfEmpty()?
                .Select(x => x.Contains('=') ? x.Split(new char[] { '=' }) : new[] { "Application Name", x }).ToDictionary(x => x[0].Trim(), x => x[1].Trim()) is Dictionary<string, string> pairs
                ? new Dictionary<string, string>(pairs, System.StringComparer.OrdinalIgnoreCase)
                : null;
        }

        /// <summary>
        /// Takes the first segment whose trimmed text starts with prop, so asking for "Port" also
        /// matches a "Portable=..." segment. Quotes are stripped, and the result is "" (never null)
        /// when the string is null or nothing matches.
        /// </summary>
        public static string GetPropertyValueFromConnectionString(string connectionString, string prop) => connectionString?.Split(CharsSemicolon, StringSplitOptions.RemoveEmptyEntries)?
            .FirstOrDefault(x => x.Trim(' ').ToUpper().StartsWith(prop.ToUpper()))?.Trim().Replace(prop + "=", "", StringComparison.OrdinalIgnoreCase)
            .Replace("\"", "").Replace("'", "") ?? "";

        /// <summary>
        /// Keys keep their original case and are compared case-sensitively, so "application name"
        /// does not match "Application Name". A segment without '=' throws, and so does a repeated
        /// key. Values are not trimmed. A null input returns null, not an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> GetPropertiesFromConnectionString(string connectionString) => connectionString?.Split(CharsSemicolon, StringSplitOptions.RemoveEmptyEntries)?
            .Select(x => x.Split(new char[] { '=' }, 2)).ToDictionary(x => x[0].Trim(), x => x[1].Replace("\"", ""));
    }
}
