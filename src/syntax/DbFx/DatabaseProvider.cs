/*
 * Enumerates four database engines that code can select between by name.
 */
namespace syntax.DbFx;

public enum DatabaseProvider
{
	MSSQL,
	DB2,
	MySql,
	PostgreSql,
}
