using Microsoft.Extensions.Logging;
using Npgsql;
using Serilog;
using System.Collections.Generic;
using System.Linq;

namespace syntax.DbFx;

/// <summary>
/// Binds the "DataSources" configuration section and expands additional sources from the single
/// default source. The logger factory may be null, in which case no source is instrumented with
/// logging.
/// </summary>
public class DataSourcesConfiguration
{
	public const string DataSources = "DataSources";
	private readonly ILoggerFactory LoggerFactory;

	public DataSourcesConfigurationDatabase Database { get; set; }

	public DataSourcesConfiguration(ILoggerFactory loggerFactory)
	{
		LoggerFactory = loggerFactory;
	}

	public DataSourceConfigurationItem GetDefaultDatabaseSource()
	{
		// Returns null when there is no database section, no source list, or no source flagged as
		// default. When several are flagged, the first one in list order wins.
		return Database?.Sources?.FirstOrDefault(x => x.IsDefault);
	}

	/// <summary>
	/// Must run before the sources are registered, because it adds items to Sources and sets
	/// DataSourceBuilderAction on existing ones. Does nothing when Sources is null or empty.
	/// </summary>
	public void AmendDatabaseSources()
	{
		// check if the database configuration contain definition for additional schemas
		if (Database?.Sources != null && Database.Sources.Any())
		{
			if (Database.AdditionalSources != null && Database.AdditionalSources.Any())
			{
				// retrieve the default database object configuration
				var defaultDatabaseSource = GetDefaultDatabaseSource();

				// loop through the list of additional sources to generate
				// individual source configuration items from the list in the
				// source rule and add them to the existing list of sources
				if (defaultDatabaseSource != null)
				{
					// Generated items are appended to Sources while AdditionalSources is
					// enumerated, which is a different list, so the loop is not disturbed. A null
					// Names list on an entry throws here.
					foreach (var additionalSource in Database.AdditionalSources)
					{
						foreach (var name in additionalSource.Names)
						{
							// The key is the lower-cased prefix plus the lower-cased name, e.g.
							// prefix "Data_" and name "VPN" give "data_vpn". A null prefix
							// contributes nothing.
							var dbDataSourceKey = ((additionalSource.InstancePrefix ?? "").ToLower() + name.ToLower());

							var configuredSource = Database.Sources
								.FirstOrDefault(x =>
									x.Key.Equals(dbDataSourceKey, System.StringComparison.OrdinalIgnoreCase)
								);

							// An explicitly configured source keeps precedence over a generated
							// one. Keys are compared case-insensitively, matching the registry's
							// comparer.
							if (configuredSource != null)
							{
								Log.Warning("DB data source {DbDataSource} skipped because it is already explicitly defined in configuration.", dbDataSourceKey);

								continue;
							}

							// Connection string, owner and provider are copied from the default
							// source, so every generated source points at the same database and
							// differs only in key, schema and instance type.
							var dataSourceItem = new DataSourcesConfigurationDatabaseItem
							{
								DataOwner = defaultDatabaseSource.DataOwner,
								InstanceType = additionalSource.InstanceType,
								Provider = defaultDatabaseSource.Provider,
								Key = dbDataSourceKey,
								Schema = ((additionalSource.SchemaPrefix ?? "").ToLower() + name.ToLower()),
								ConnectionString = defaultDatabaseSource.ConnectionString,
								IsDefault = false,
							};

							if (additionalSource.UseLogger && LoggerFactory != null)
							{
								dataSourceItem.DataSourceBuilderAction = builder => builder.UseLoggerFactory(LoggerFactory);
							}

							Database.Sources.Add(dataSourceItem);
						}
					}
				}
			}

			// This also revisits the generated items. Those carry UseLogger false, so the action
			// set just above is not overwritten here.
			foreach (var source in Database.Sources)
			{
				// apply the setting to instrument this datasource with the
				// logger factory if it is enabled and present in the constructor
				if (source.UseLogger && LoggerFactory != null)
				{
					source.DataSourceBuilderAction = builder => builder.UseLoggerFactory(LoggerFactory);
				}
			}
		}
	}
}

public class DataSourcesConfigurationDatabase
{
	/// <summary>
	/// List of configured data sources for database access.
	///
	/// When additionalSources are configured some of this list will be generated from the items in the additionalSources list
	/// </summary>
	public List<DataSourcesConfigurationDatabaseItem> Sources { get; set; }

	/// <summary>
	/// Only one default datasource can be configured in the configuration json.
	/// If it is necessary for a service to connect to more than one schema this
	/// property can be used to specify given data owner, database schema prefix
	/// and instance type. This will then automatically generate a list of additional
	/// databases from the single default one configured
	/// </summary>
	public List<AdditionalDataSourcesItem> AdditionalSources { get; set; }
}

public class DataSourcesConfigurationDatabaseItem : DataSourceConfigurationItem
{
	/// <summary>
	/// A flag to indicate if the configured data source should be instrumented
	/// with logging. Will only work if a Microsoft.Extensions.Logging
	/// ILoggerFactory has been supplied in the constructor
	/// </summary>
	public bool UseLogger { get; set; } = false;
}

public class AdditionalDataSourcesItem
{
	/// <summary>
	/// maps to "DataOwner_InstanceType_SchemaPrefix_Names" of each
	/// schema
	/// </summary>
	public DbInstanceType InstanceType { get; set; }

	/// <summary>
	/// List of database instance suffixes (e.g. the "vpn" in data_vpn) to be appended
	/// to the InstancePrefix to produce each additional database schema configuration item
	/// </summary>
	public List<string> Names { get; set; }

	/// <summary>
	/// For the given database instanceType and Names generate a key for each configuration
	/// item by appending the value of this prefix to the given database suffix (in the Names property)
	/// </summary>
	public string InstancePrefix { get; set; }

	/// <summary>
	/// For given database instancetype, prefix and generate schema name for each configuration
	/// item by appending the value of this prefix to the given database suffix (in the Names property)
	/// </summary>
	public string SchemaPrefix { get; set; }

	/// <summary>
	/// A flag to indicate if the additional data sources should be instrumented
	/// with logging. Will only work if a Microsoft.Extensions.Logging
	/// ILoggerFactory has been supplied in the constructor
	/// </summary>
	public bool UseLogger { get; set; } = false;
}
