/*
 * Builds each registry by hand around one shared NpgsqlDataSource keyed main, then checks lookups,
 * connection handling and dictionary-style updates. The generic registry hands out connections
 * already open; the plain one hands them out closed, and only OpenConnectionAsync opens them.
 */
using System.Data;
using System.Data.Common;
using Npgsql;
using Xunit;

namespace syntax.DbFx.Tests;

/// <summary>DataSourceRegistry&lt;T&gt; and the non-generic DataSourceRegistry used directly.</summary>
public class RegistryTests
{
	/// <summary>
	/// Static, so every test and both registry kinds share one data source.
	/// </summary>
	private static readonly NpgsqlDataSource Source = NpgsqlDataSource.Create(Db.Postgres);

	private static DataSourceRegistry<DbDataSource> Generic()
	{
		var registry = new DataSourceRegistry<DbDataSource>("main");
		registry.Add("main", new DataSourceRegistryItem<DbDataSource>(Source, "acme_customer_main", null, null, DatabaseProvider.PostgreSql));
		return registry;
	}

	private static DataSourceRegistry Plain()
	{
		var registry = new DataSourceRegistry("main");
		registry.Add("main", new DataSourceRegistryItem(Source, "acme"));
		return registry;
	}

	[Fact]
	public async Task Generic_registry_looks_up_by_key_and_default_and_opens_connections()
	{
		var registry = Generic();

		// Only Get throws for a missing key; the other lookups answer false or null, and
		// GetDbSchemaOrDefault falls back to the default source's schema.
		Assert.Throws<KeyNotFoundException>(() => registry.Get("none"));
		Assert.False(registry.TryGet("none", out _));
		Assert.Null(registry.GetDataSource("none"));
		Assert.Null(registry.GetDbSchema("none"));
		Assert.Null(registry.GetConnection("none"));
		Assert.Equal("acme_customer_main", registry.GetDbSchemaOrDefault("none"));
		Assert.Same(Source, registry.Get().DataSource);

		using var conn = registry.GetConnection();
		Assert.Equal(ConnectionState.Open, conn.State);
		Assert.True(registry.TryGetConnection(null, out var tried));
		Assert.Equal(ConnectionState.Open, tried.State);
		tried.Dispose();
		// Keys ignore case, so MAIN finds main; the async form returns the found flag and the
		// connection as a tuple.
		var (found, opened) = await registry.TryGetConnectionAsync("MAIN");
		Assert.Equal((true, ConnectionState.Open), (found, opened.State));
		opened.Dispose();
		Assert.Equal((false, null), await registry.TryGetConnectionAsync("none"));
	}

	[Fact]
	public void Generic_registry_updates_and_removes_items()
	{
		var registry = Generic();
		var old = registry.Get();
		var replacement = new DataSourceRegistryItem<DbDataSource>(Source, "other", null, null, null);

		// TryUpdate replaces only when the third argument equals the stored value, and replacement
		// is not stored yet.
		Assert.False(registry.TryUpdate("main", replacement, replacement));
		Assert.True(registry.TryUpdate("main", replacement, old));
		// The delegate sees replacement as current and returns old, so old is stored and returned;
		// for the new key added, the given value is stored.
		Assert.Same(old, registry.AddOrUpdate("main", old, (key, current) => current == replacement ? old : null));
		Assert.Same(replacement, registry.AddOrUpdate("added", replacement, (key, current) => null));
		Assert.True(registry.TryRemove("added", out var removed));
		Assert.Same(replacement, removed);
		Assert.Equal(1, registry.Count);
	}

	[Fact]
	public async Task Plain_registry_looks_up_by_key_and_default_and_hands_out_closed_connections()
	{
		var registry = Plain();

		Assert.Throws<KeyNotFoundException>(() => registry.Get("none"));
		Assert.False(registry.TryGet("none", out _));
		Assert.Null(registry.GetDataSource("none"));
		Assert.Null(registry.GetDbSchema("none"));
		Assert.Equal("acme", registry.GetDbSchema());
		Assert.Same(Source, registry.GetDefault().DataSource);

		using var conn = registry.GetConnection();
		Assert.Equal(ConnectionState.Closed, conn.State);
		Assert.True(registry.TryGetConnection(null, out var tried));
		Assert.Equal(ConnectionState.Closed, tried.State);
		Assert.False(registry.TryGetConnection("none", out _));
		using var opened = await registry.OpenConnectionAsync();
		Assert.Equal(ConnectionState.Open, opened.State);
	}

	[Fact]
	public void Plain_registry_updates_and_removes_items()
	{
		var registry = Plain();
		var old = registry.Get();
		var replacement = new DataSourceRegistryItem(Source, null);

		Assert.False(registry.TryUpdate("main", replacement, replacement));
		Assert.True(registry.TryUpdate("main", replacement, old));
		// A null schema reads back as public.
		Assert.Equal("public", registry.GetDbSchema("main"));
		Assert.Same(old, registry.AddOrUpdate("main", old, (key, current) => current == replacement ? old : null));
		Assert.True(registry.TryRemove("main", out var removed));
		Assert.Same(old, removed);
		Assert.Equal(0, registry.Count);
	}
}
