using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace syntax.FxDependencies;

public static class DbFxExtensions
{
	private static readonly HashSet<Type> NumericTypes = new HashSet<Type>
	{
		typeof(int),  typeof(double),  typeof(decimal),
		typeof(long), typeof(short),   typeof(sbyte),
		typeof(byte), typeof(ulong),  typeof(ushort),
		typeof(uint), typeof(float)
	};

	/// <summary>
	/// Throws NullReferenceException on null. A boxed Nullable is its underlying type at runtime,
	/// so the unwrap only matters for Type values that are never boxed.
	/// </summary>
	public static bool IsNumeric(this object o)
	{
		var type = o.GetType();
		return NumericTypes.Contains(Nullable.GetUnderlyingType(type) ?? type);
	}
	public static bool IsList(this object o)
	{
		return IsListType(o);
	}
	/// <summary>
	/// True only for List&lt;T&gt; instances. Arrays and other IList implementations return false.
	/// </summary>
	public static bool IsListType(object o)
	{
		if (o == null) return false;
		return o is IList &&
			   o.GetType().IsGenericType &&
			   o.GetType().GetGenericTypeDefinition().IsAssignableFrom(typeof(List<>));
	}

	/// <summary>
	/// Returns the same enumerable, not a copy, so it may be enumerated twice.
	/// </summary>
	public static IEnumerable<T> AsNullIfEmpty<T>(this IEnumerable<T> items)
	{
		return items != null && items.Any() ? items : null;
	}

	/// <summary>
	/// Empty always maps to null. Whitespace-only maps to null only when the flag is set.
	/// </summary>
	public static string AsNullIfEmptyString(this string item, bool treatWhitespaceAsEmpty = false)
	{
		return treatWhitespaceAsEmpty && string.IsNullOrWhiteSpace(item) ? null :
			!string.IsNullOrEmpty(item) ? item : null;
	}

	/// <summary>
	/// Returns a new string in which all occurrences of a specified string in the current instance are
	/// replaced with another specified string according the type of search to use for the specified string.
	/// </summary>
	/// <param name="str">The string performing the replace method.</param>
	/// <param name="oldValue">The string to be replaced.</param>
	/// <param name="newValue">The string replace all occurrences of oldValue.</param>
	/// <param name="comparisonType">
	/// One of the System.StringComparison values that specifies the culture, case,
	/// and sort rules used in this string.
	/// </param>
	/// <exception cref="System.ArgumentNullException">str or oldValue is null.</exception>
	/// <exception cref="System.ArgumentException">The length of oldValue is zero</exception>
	public static string Replace(this string str, string oldValue, string newValue, StringComparison comparisonType)
	{
		// An empty str returns before oldValue is validated, so a null oldValue does not throw in
		// that case.
		if (str == null)
			throw new ArgumentNullException("str");
		if (str.Length == 0)
			return str;
		if (oldValue == null)
			throw new ArgumentNullException("oldValue");
		if (oldValue.Length == 0)
			throw new ArgumentException("String cannot be of zero length.");

		var sb = new StringBuilder(str.Length);

		bool isNewValueNullOrEmpty = string.IsNullOrEmpty(newValue);

		int foundAt;
		int startSearchFromIndex = 0;

		// Matches never overlap, because the search resumes after each match. For example,
		// replacing "aa" in "aaa" gives one replacement plus a trailing "a".
		while ((foundAt = str.IndexOf(oldValue, startSearchFromIndex, comparisonType)) != -1)
		{
			int charsUntilReplacement = foundAt - startSearchFromIndex;
			if (charsUntilReplacement != 0)
			{
				sb.Append(str, startSearchFromIndex, charsUntilReplacement);
			}

			if (!isNewValueNullOrEmpty) //sb.Append(string.Empty) would have no effect, so only do it when newValue is not null or empty
			{
				sb.Append(newValue);
			}

			startSearchFromIndex = foundAt + oldValue.Length;
			// Early exit when the match ends the string, avoiding a zero-length append.
			if (startSearchFromIndex == str.Length)
			{
				return sb.ToString();
			}
		}

		int charsRemaining = str.Length - startSearchFromIndex;
		sb.Append(str, startSearchFromIndex, charsRemaining);
		return sb.ToString();
	}

	public static char[] CharsSemicolon = new[] { ';' };
	public static char[] CharsColon = new[] { ':' };
	public static char[] CharsPipe = new[] { '|' };
}
