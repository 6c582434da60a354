/*
 * Dapper type handler that passes T[] arrays unchanged to the provider and casts values that are
 * read back straight to T[].
 */
using Dapper;
using System.Data;

namespace syntax.DbFx.Handlers
{
    public class PostgresDapperGenericArrayHandler<T> : SqlMapper.TypeHandler<T[]>
    {
        public override void SetValue(IDbDataParameter parameter, T[] value)
        {
            parameter.Value = value;
        }

        public override T[] Parse(object value)
        {
            return (T[])value;
        }
    }
}
