/*
 * Passes a string to PostgreSQL as a json-typed parameter when Dapper is given this object as a
 * parameter value.
 */
using Dapper;
using Npgsql;
using NpgsqlTypes;
using System.Data;

namespace syntax.DbFx.Handlers
{
    public class JsonParameter : SqlMapper.ICustomQueryParameter
    {
        private readonly string Value;

        public JsonParameter(string value)
        {
            Value = value;
        }

        public void AddParameter(IDbCommand command, string name)
        {
            // The explicit Json type makes Npgsql send the string as json rather than as text.
            var parameter = new NpgsqlParameter(name, NpgsqlDbType.Json)
            {
                Value = Value
            };
            command.Parameters.Add(parameter);
        }
    }
}
