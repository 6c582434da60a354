namespace syntax.DbFx;

/// <summary>
/// How Utils.GenerateQueryParameter treats an empty string value.
/// </summary>
public enum EmptyValueHandling
{
	None,
	NullOnNull,
	NullOnNullOrWhitespace,
}
