/*
 * Checks string and object helpers: replacement under a chosen comparison, null for empty text,
 * and value-kind tests.
 */
using syntax.FxDependencies;
using Xunit;

namespace syntax.DbFx.Tests;

public class ExtensionsTests
{
	/// <summary>
	/// Matches are taken left to right without overlap, so aaa with aa gives ba, and a null
	/// replacement deletes each match.
	/// </summary>
	[Theory]
	[InlineData("Hello hello HELLO", "hello", "x", StringComparison.OrdinalIgnoreCase, "x x x")]
	[InlineData("Hello hello HELLO", "hello", "x", StringComparison.Ordinal, "Hello x HELLO")]
	[InlineData("aaa", "aa", "b", StringComparison.Ordinal, "ba")]
	[InlineData("a-b-", "-", null, StringComparison.Ordinal, "ab")]
	public void Replace_replaces_every_non_overlapping_match_under_the_comparison(string text, string oldValue, string? newValue, StringComparison comparison, string expected)
	{
		Assert.Equal(expected, text.Replace(oldValue, newValue, comparison));
	}

	[Theory]
	[InlineData("", false, null)]
	[InlineData(" ", false, " ")]
	[InlineData(" ", true, null)]
	public void AsNullIfEmptyString_treats_whitespace_as_empty_only_when_asked(string text, bool treatWhitespaceAsEmpty, string? expected)
	{
		Assert.Equal(expected, text.AsNullIfEmptyString(treatWhitespaceAsEmpty));
	}

	[Fact]
	public void IsList_and_IsNumeric_tell_the_value_kinds()
	{
		// IsList is true for a List but not for an array or a string; IsNumeric accepts long and
		// decimal but not a numeric string.
		Assert.Equal(new[] { true, false, false }, new object[] { new List<string>(), new[] { 1 }, "1" }.Select(x => x.IsList()));
		Assert.Equal(new[] { true, true, false }, new object[] { 1L, 1.5m, "1" }.Select(x => x.IsNumeric()));
	}
}
