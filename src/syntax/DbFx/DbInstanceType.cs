namespace syntax.DbFx;

/// <summary>
/// The middle part of a three-part schema name, such as "data" in "acme_data_x".
/// </summary>
public enum DbInstanceType
{
	Customer,
	Data,
}
