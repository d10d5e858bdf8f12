/*
 * Moves a V1 client's state database and config file into the V2 store and config.
 * MigrateDatabaseAsync first renames the V1 SQLite file to a .bak file and downloads a JSON list
 * of servers. It then starts one poller per server on a shared fake clock and advances the clock
 * once to fill the V2 store. Only after that does MigrateStateAsync read the backup through Dapper
 * and insert installations and their settings, resolving V1 product, branch and version ids
 * against rows in the V2 store. MigrateConfigAsync separately renames the V1 JSON config and
 * copies the selected server profile into the V2 config file. Both methods log a report through
 * the logger factory that this instance owns until Dispose.
 */
using System.Data;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Dapper;
using JALTENIA.UpdateClient.Service.Http;
using JALTENIA.UpdateClient.Service.Http.Clients;
using JALTENIA.UpdateClient.Service.Persistency;
using JALTENIA.UpdateClient.Service.Services;
using JALTENIA.UpdateClient.Service.Utilities;
using Klukule.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;


namespace JALTENIA.UpdateClient.Service.V1Migration;

internal class Migrator : IDisposable
{
    /// <summary>
    /// Recomputed on each access from the data directory; once MigrateDatabaseAsync has run, the V1
    /// data exists only under the .bak name, not at this path.
    /// </summary>
    public static FileReference V1DatabaseFile => FileReference.Combine(ClientApp.DataDir, "State.db");
    public static FileReference V1ConfigFile => FileReference.Combine(ClientApp.DataDir, "configuration.json");

    private readonly IPersistencyDbProvider _persistencyProvider;
    private readonly IJalteniaHttpMessageHandler _httpMessageHandler;
    private readonly ILoggerFactory _factory;
    private readonly ILogger _migrationLogger;
    private readonly ILogger<GusHttpClient> _httpClientLogger;
    /// <summary>
    /// Address that GetMcpServersAsync fetches with a plain GET; the response must be a JSON array
    /// of McpServerProfile objects.
    /// </summary>
    private readonly Uri _serverListUrl;

    /// <summary>
    /// Builds its own persistence provider, one file logger factory writing "MigrationReport" into
    /// the data directory, and one HTTP message handler that every GusHttpClient created in
    /// FillCacheAsync shares; the factory lives until Dispose.
    /// </summary>
    public Migrator(ClientSettings settings)
    {
        _serverListUrl = settings.V1ServerListUrl;
        _persistencyProvider = new PersistencyDbProvider();
        _factory = JalteniaLogging.CreateFileLoggerFactory(ClientApp.DataDir, "MigrationReport");

        _migrationLogger = _factory.CreateLogger<Migrator>();
        _httpClientLogger = _factory.CreateLogger<GusHttpClient>();
        _httpMessageHandler = new JalteniaHttpMessageHandler(_factory.CreateLogger<JalteniaHttpMessageHandler>());
    }

    /// <summary>
    /// Shape of each element in the server list JSON, matched to properties by name when
    /// deserialized; Id is the key of the per-server dictionaries in FillCacheAsync, and the three
    /// URIs become that server's ClientSettings.
    /// </summary>
    private class McpServerProfile
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public Uri? ServerUri { get; set; }
        public Uri? AuthenticationUri { get; set; }
        public Uri? StorageUri { get; set; }
    }

    /// <summary>
    /// Never throws: every exception, including a missing V1 file or a failed download, is caught
    /// and logged, and the caller gets no result. The steps must run in this order because the
    /// state lookups need the rows that the cache fill writes.
    /// </summary>
    public async Task MigrateDatabaseAsync()
    {
        try
        {
            _migrationLogger.LogInformation("Starting data migration from V1 to V2");

            // With a V1 file named State.db, this yields State.bak in the same directory.
            FileReference backupFile = V1DatabaseFile.ChangeExtension(".bak");
            // overwrite: true replaces any .bak left by an earlier run; after this move every
            // later early return or failure leaves the V1 data only in the backup.
            FileReference.Move(V1DatabaseFile, backupFile, overwrite: true);

            // Grab a list of servers from GUS 1.0
            _migrationLogger.LogInformation("--- Querying list of servers");
            // Throws on any HTTP or deserialization failure, which ends up in the catch below.
            var servers = await GetMcpServersAsync(_serverListUrl, _migrationLogger);

            // An empty list returns before any cache fill or state migration, with the database
            // already moved to the backup.
            if (servers.Length == 0)
            {
                _migrationLogger.LogError("No MCP servers received, migration cannot continue");
                return;
            }

            _migrationLogger.LogInformation("Found {ServerCount} servers", servers.Length);

            // Fill cache from all servers
            _migrationLogger.LogInformation("--- Filling cache from all servers");
            // Must finish before MigrateStateAsync, whose product, branch and version lookups
            // query the V2 store by server id.
            await FillCacheAsync(servers);

            // Do the actual data migration
            bool result = await MigrateStateAsync(backupFile);

            // False means at least one record failed; records that did migrate stay in the V2
            // store.
            if (result)
                _migrationLogger.LogInformation("Migration completed successfully");
            else
                _migrationLogger.LogError("Migration failed");
        }
        catch (Exception exception)
        {
            _migrationLogger.LogError(exception, "Migration failed");
        }
    }

    /// <summary>
    /// True once MigrateConfigAsync has written the new config.
    /// </summary>
    public bool ConfigMigrated { get; private set; }

    /// <summary>
    /// Never throws; every outcome adds one line to finalReport, which the finally block logs even
    /// after an early return. Example: UpdateRateHours 6 is written as "06:00:00" and 24 as
    /// "1.00:00:00", and ConfigMigrated turns true only after the new file is written.
    /// </summary>
    public async Task MigrateConfigAsync()
    {
        var finalReport = new StringBuilder();

        try
        {
            _migrationLogger.LogInformation("Starting config migration from V1 to V2");

            FileReference backupConfigFile = V1ConfigFile.ChangeExtension(".bak");
            // The V1 file is moved before it is read, so the rest of the method reads only the
            // backup; if the move throws, nothing else is read or written.
            FileReference.Move(V1ConfigFile, backupConfigFile, overwrite: true);

            _migrationLogger.LogInformation("--- Migrating v1 config to v2");

            _migrationLogger.LogInformation("Reading old config file {ConfigFile}", backupConfigFile);
            var oldConfig = await JsonConfigFile.ReadAsync(backupConfigFile);

            // Read new config file AFTER we had a chance to synthesize some defaults for it
            _migrationLogger.LogInformation("Read new config file {ConfigFile}", ClientApp.ClientConfigFile);
            var newConfig = await JsonConfigFile.ReadAsync(ClientApp.ClientConfigFile);

            // AsObject throws when "UpdateUtility" exists but is not a JSON object, which the
            // outer catch reports as a failure, not as this missing-section case.
            JsonObject? oldSection = oldConfig.Root["UpdateUtility"]?.AsObject();
            if (oldSection == null)
            {
                _migrationLogger.LogError("Old config file does not contain UpdateUtility section - cannot migrate");
                finalReport.AppendLine("[ERROR] Old config file does not contain UpdateUtility section - cannot migrate");
                return;
            }

            JsonArray? profiles = oldSection["ServerProfiles"]?.AsArray();
            if (profiles == null)
            {
                _migrationLogger.LogError("Old config file does not contain UpdateUtility.ServerProfiles section - cannot migrate");
                finalReport.AppendLine("[ERROR] Old config file does not contain UpdateUtility.ServerProfiles section - cannot migrate");
                return;
            }

            // The profile name selected in V1; GetValue throws if the node is not a string.
            string? selectedProfile = oldSection["Server"]?.GetValue<string?>();
            if (selectedProfile == null)
            {
                _migrationLogger.LogError("Old config file does not contain UpdateUtility.Server variable - cannot migrate");
                finalReport.AppendLine("[ERROR] Old config file does not contain UpdateUtility.Server variable - cannot migrate");
                return;
            }

            // Picks the first profile whose Name equals the selection under ordinal,
            // case-sensitive string comparison; null entries and entries without a Name never
            // match.
            JsonObject? profile = profiles.FirstOrDefault(x => x?["Name"]?.GetValue<string>() == selectedProfile)?.AsObject();
            if (profile == null)
            {
                _migrationLogger.LogError("Old config file does not contain selected server profile - cannot migrate");
                finalReport.AppendLine("[ERROR] Old config file does not contain selected server profile - cannot migrate");
                return;
            }

            // Both URLs are required; ClientAlias, UpdateRateHours and AutoInstallUpdates below
            // are optional and only copied when present.
            string? serverName = profile["Url"]?.GetValue<string?>();
            string? storageName = profile["StorageUrl"]?.GetValue<string?>();
            if (serverName == null || storageName == null)
            {
                _migrationLogger.LogError("Old config file does not contain server or storage URL - cannot migrate");
                finalReport.AppendLine("[ERROR] Old config file does not contain server or storage URL - cannot migrate");
                return;
            }

            string? alias = oldSection["ClientAlias"]?.GetValue<string?>();
            // GetValue<int> and GetValue<bool> throw on values of another JSON type, for example
            // "6" in quotes, which aborts the whole config migration through the outer catch.
            int? interval = oldSection["UpdateRateHours"]?.GetValue<int>();
            bool? autoInstall = oldSection["AutoInstallUpdates"]?.GetValue<bool>();

            newConfig.Root["UpdateClient:BackendServerUrl"] = new Uri(serverName).ToString();
            newConfig.Root["UpdateClient:StorageServerUrl"] = new Uri(storageName).ToString();
            
            if (alias != null)
                newConfig.Root["UpdateClient:ClientAlias"] = alias;
            if (interval != null)
                newConfig.Root["UpdateClient:AutoUpdateCheckInterval"] = TimeSpan.FromHours(interval.Value).ToString();
            if (autoInstall != null)
                newConfig.Root["UpdateClient:AutoInstallUpdates"] = autoInstall;
            
            _migrationLogger.LogInformation("Writing new config file {ConfigFile}", ClientApp.ClientConfigFile);
            // Keys left out above keep whatever value newConfig already held.
            await newConfig.WriteAsync(ClientApp.ClientConfigFile);

            _migrationLogger.LogInformation("Migration completed successfully");
            finalReport.AppendLine("[SUCCESS] Config migrated successfully");
            ConfigMigrated = true;
        }
        catch (Exception exception)
        {
            _migrationLogger.LogError(exception, "Migration failed");
            finalReport.AppendLine($"[ERROR] Migration failed: {exception.Message}");
        }
        finally
        {
            _migrationLogger.LogInformation("Migration report:\n{Report}\n\n", finalReport.ToString());
        }
    }

    /// <summary>
    /// Reads every V1 table into memory first and only then writes, so a read failure inserts
    /// nothing. Failures of single records are logged, set bResult to false and let the loop go on.
    /// Failures outside those per-record blocks, such as opening either database, propagate to
    /// MigrateDatabaseAsync after the finally block logs the report.
    /// </summary>
    private async Task<bool> MigrateStateAsync(FileReference dbFile)
    {
        var finalReport = new StringBuilder();

        bool bResult = true;
        try
        {
            _migrationLogger.LogInformation("Attempting to open V1 database at {DbFile}", dbFile);

            // await using closes the SQLite connection when the method leaves, on success or
            // exception.
            await using V1DatabaseSchema v1Db = await V1DatabaseSchema.CreateFromFileAsync(dbFile);
            _migrationLogger.LogInformation("Opened V1 database");
            _migrationLogger.LogInformation("Reading all records from V1 database");

            // Materialized so that Length can be logged and the installation configuration array
            // can be filtered again for each installation.
            var installationRecords = (await v1Db.GetInstallationRecords()).ToArray();
            _migrationLogger.LogInformation("Read {RecordCount} installation records", installationRecords.Length);

            var configurationRecords = (await v1Db.GetConfigurationRecords()).ToArray();
            _migrationLogger.LogInformation("Read {RecordCount} configuration records", configurationRecords.Length);

            var installationConfigurationRecords = (await v1Db.GetInstallationConfigurationRecords()).ToArray();
            _migrationLogger.LogInformation("Read {RecordCount} installation configuration records", installationConfigurationRecords.Length);

            // We need cache records to resolve names for product and branch
            var cacheProducts = (await v1Db.GetProductCacheRecords()).ToArray();
            _migrationLogger.LogInformation("Read {RecordCount} product cache records", cacheProducts.Length);

            var cacheBranches = (await v1Db.GetBranchCacheRecords()).ToArray();
            _migrationLogger.LogInformation("Read {RecordCount} branch cache records", cacheBranches.Length);

            // Skip wizards, they will be re-created on next client start
            var wizardRecords = (await v1Db.GetWizardRecords()).ToArray();
            _migrationLogger.LogInformation("Read {RecordCount} wizard records", wizardRecords.Length);

            var wizardVariableRecords = (await v1Db.GetWizardVariableRecords()).ToArray();
            _migrationLogger.LogInformation("Read {RecordCount} wizard variable records", wizardVariableRecords.Length);
            _migrationLogger.LogInformation("Done reading all records from V1 database");

            using IPersistencyDb db = await _persistencyProvider.GetAsync();

            // Migrate all installation records
            foreach (V1DatabaseSchema.InstallationRecord ir in installationRecords)
            {
                // -1 marks "no V2 row inserted"; it stays -1 when the insert throws, and the
                // continue statements below skip the configuration step entirely, so only
                // installations with a new row get their settings copied.
                int? installationId = -1;
                _migrationLogger.LogInformation("Migrating installation record {InstallationId}", ir.Id);

                try
                {
                    // Find corresponding product
                    var product = await db.GetProductByServerIdAsync(ir.ProductId);
                    // Null means the server list and cache fill did not yield a V2 product with
                    // this V1 product id.
                    if (product == null)
                    {
                        _migrationLogger.LogError("Product with ID {ProductId} not found", ir.ProductId);
                        finalReport.AppendLine($"[ERROR] Installation {ir.Id} failed to migrate: Product with ID {ir.ProductId} not found");
                        bResult = false;
                        continue;
                    }

                    // Make sure it's uppercase (at least for the purposes of this
                    // migration)
                    ir.BranchId = ir.BranchId.ToUpperInvariant();

                    // Find corresponding branch
                    var branch = await db.GetBranchByServerIdAsync(product.Id, ir.BranchId);
                    if (branch == null)
                    {
                        _migrationLogger.LogError("Branch with ID {BranchId} for product {ProductId} ({NewProductId}) not found", ir.BranchId, ir.ProductId, product.Id);
                        finalReport.AppendLine($"[ERROR] Installation {ir.Id} failed to migrate: Branch with ID {ir.BranchId} not found");
                        bResult = false;
                        continue;
                    }

                    // Find corresponding version
                    var version = await db.GetVersionByServerIdAsync(branch.Id, ir.Version);
                    if (version == null)
                    {
                        _migrationLogger.LogError("Version {Version} for branch {BranchId} ({NewBranchId}) not found", ir.Version, ir.BranchId, branch.Id);
                        finalReport.AppendLine($"[ERROR] Installation {ir.Id} failed to migrate: Version {ir.Version} for branch {ir.BranchId} ({branch.Id}) not found");
                        bResult = false;
                        continue;
                    }

                    // Only path, arguments and the resolved V2 ids are carried over; V1
                    // IsUpdateAvailable, VendorSpec and Timestamp are dropped, and update status
                    // starts as "none available".
                    var installationRow = new InstallationRow
                    {
                        InstallationPath = ir.InstallationPath,
                        BranchId = branch.Id,
                        ProductId = product.Id,
                        VersionId = version.Id,
                        InstallationArguments = ir.LaunchArguments,
                        NewVersionAvailable = false,
                        LatestVersionId = null
                    };

                    // The returned V2 id replaces the V1 Guid as the installation key from here
                    // on.
                    installationId = await db.InsertInstallationAsync(installationRow);
                    _migrationLogger.LogInformation("Migrated new installation record with ID {InstallationId}", installationId);
                    finalReport.AppendLine($"[SUCCESS] Installation {ir.Id} migrated to {installationId}");
                }
                catch (Exception exception)
                {
                    _migrationLogger.LogError(exception, "Failed to migrate installation record {InstallationId}", ir.Id);
                    finalReport.AppendLine($"[ERROR] Installation {ir.Id} failed to migrate: {exception.Message}");
                    bResult = false;
                }

                // Migrate all configuration records for this installation
                if (installationId != -1)
                {
                    _migrationLogger.LogInformation("Migrating configuration records for installation {InstallationId}", ir.Id);

                    // Rows are matched to the installation by V1 Guid, but each one is stored
                    // under the new V2 integer id; every row gets its own try, so one bad row does
                    // not stop the rest.
                    foreach (V1DatabaseSchema.InstallationConfigurationRecord icr in installationConfigurationRecords.Where(x => x.InstallationId == ir.Id))
                    {
                        try
                        {
                            var configRow = new InstallationPersistencyRow
                            {
                                InstallationId = installationId.Value,
                                Key = icr.Key,
                                Value = icr.Value
                            };

                            int newConfigRecordId = await db.InsertInstallationPersistencyAsync(configRow);
                            _migrationLogger.LogInformation("Migrated new installation configuration record with ID {ConfigurationId}", newConfigRecordId);
                            finalReport.AppendLine($"[SUCCESS] Installation configuration record {icr.Id} for installation {ir.Id} migrated as {newConfigRecordId}");
                        }
                        catch (Exception exception)
                        {
                            _migrationLogger.LogError(exception, "Failed to migrate configuration record {ConfigurationId} for installation {InstallationId}", icr.Id, ir.Id);
                            finalReport.AppendLine($"[ERROR] Installation configuration record {icr.Id} for installation {ir.Id} failed to migrate: {exception.Message}");
                            bResult = false;
                        }
                    }
                }
            }

            // Migrate configuration
            foreach (V1DatabaseSchema.ConfigurationRecord record in configurationRecords)
            {
                try
                {
                    // Check if it exists, fail silently if it already does exist
                    var rec = await db.GetPersistencyAsync(record.Key);
                    // An existing key is left untouched and counts as a warning, not a failure, so
                    // bResult stays unchanged.
                    if (rec != null)
                    {
                        _migrationLogger.LogWarning("Configuration record {ConfigurationId} already exists", record.Id);
                        finalReport.AppendLine($"[WARNING] Configuration record {record.Id} already exists as {rec.Id} - skipping");
                        continue;
                    }

                    var configRow = new PersistencyRow
                    {
                        Key = record.Key,
                        Value = record.Value
                    };

                    int newConfigRecordId = await db.InsertPersistencyAsync(configRow);
                    _migrationLogger.LogInformation("Migrated new configuration record with ID {ConfigurationId}", newConfigRecordId);
                    finalReport.AppendLine($"[SUCCESS] Configuration record {record.Id} migrated as {newConfigRecordId}");
                }
                catch (Exception exception)
                {
                    _migrationLogger.LogError(exception, "Failed to migrate configuration record {ConfigurationId}", record.Id);
                    finalReport.AppendLine($"[ERROR] Configuration record {record.Id} failed to migrate: {exception.Message}");
                    bResult = false;
                }
            }
        }
        finally
        {
            // Runs also when an exception escapes, so the partial report is still logged.
            _migrationLogger.LogInformation("Migration report:\n{Report}", finalReport.ToString());
        }

        return bResult;
    }

    /// <summary>
    /// Builds one GusHttpClient and one ServerPollerService per profile, each seeing fixed settings
    /// through MockOptionsMonitor and sharing the message handler, persistence provider and one
    /// FakeClock. Because the clock is shared, the single AdvanceAsync call reaches every started
    /// poller at once. Pollers are stopped and disposed before the clients they use.
    /// </summary>
    private async Task FillCacheAsync(McpServerProfile[] profiles)
    {
        var pollers = new Dictionary<Guid, ServerPollerService>();
        var optionsMonitors = new Dictionary<Guid, IOptionsMonitor<ClientSettings>>();
        var clients = new Dictionary<Guid, GusHttpClient>();
        // The only time source given to the pollers; it moves only when advanced, so nothing polls
        // before the explicit advance below.
        var clock = new FakeClock();

        foreach (var profile in profiles)
        {
            _migrationLogger.LogInformation("Preparing to fill cache for '{ServerName}' at {ServerUri}", profile.Name, profile.ServerUri);

            var clientSettings = new ClientSettings()
            {
                BackendServerUrl = profile.ServerUri,
                AuthServerUrl = profile.AuthenticationUri,
                StorageServerUrl = profile.StorageUri,
            };

            // Each profile gets its own monitor, so every poller sees only its own server's URLs.
            optionsMonitors[profile.Id] = new MockOptionsMonitor<ClientSettings>(clientSettings);
            var client = new GusHttpClient(
                _httpMessageHandler, optionsMonitors[profile.Id], _httpClientLogger
            );
            clients[profile.Id] = client;

            pollers[profile.Id] = new ServerPollerService(
                client,
                _persistencyProvider,
                optionsMonitors[profile.Id],
                clock,
                _factory.CreateLogger<ServerPollerService>()
            );

            // Started one at a time, each fully started before the next profile is prepared.
            await pollers[profile.Id].StartAsync(CancellationToken.None);
        }

        // Tick to fill cache
        _migrationLogger.LogInformation("Ticking pollers to fill cache");
        // Advances every poller's clock by one second in one call.
        await clock.AdvanceAsync(TimeSpan.FromSeconds(1.0));

        // Clear resources
        _migrationLogger.LogInformation("Done filling cache - clearing resources");
        // Stopping before disposing, and pollers before clients, keeps any poller from using a
        // client that is already disposed.
        foreach (var pair in pollers)
        {
            await pair.Value.StopAsync(CancellationToken.None);
            await pair.Value.DisposeAsync();
        }

        foreach (var pair in clients)
        {
            pair.Value.Dispose();
        }

        pollers.Clear();
        optionsMonitors.Clear();
        clients.Clear();
    }

    /// <summary>
    /// Uses a short-lived HttpClient, disposed on return, not the shared handler.
    /// EnsureSuccessStatusCode turns any non-2xx status into HttpRequestException; every failure is
    /// logged here and then rethrown to the caller.
    /// </summary>
    private static async Task<McpServerProfile[]> GetMcpServersAsync(Uri serverListUrl, ILogger logger)
    {
        try
        {
            using var client = new HttpClient();
            var response = await client.GetAsync(serverListUrl);

            response.EnsureSuccessStatusCode();

            return (await response.Content.ReadFromJsonAsync<McpServerProfile[]>())!;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Failed to retrieve list of MCP servers");
            throw;
        }
    }

    /// <summary>
    /// Disposes only the logger factory created in the constructor, ending the MigrationReport file
    /// logging; loggers taken from it should not be used afterwards.
    /// </summary>
    public void Dispose()
    {
        _factory.Dispose();
    }

    /// Mock implementation returning fixed option
    class MockOptionsMonitor<TOptions> : IOptionsMonitor<TOptions>
    {
        /// <summary>
        /// The same object is handed out for every name and on every read.
        /// </summary>
        private TOptions _options;
        public MockOptionsMonitor(TOptions options)
        {
            _options = options;
        }

        public TOptions CurrentValue => _options;
        public TOptions Get(string? name) => _options;
        /// <summary>
        /// Registers nothing and returns null, so no change listener is ever called; the settings
        /// never change during a migration.
        /// </summary>
        public IDisposable? OnChange(Action<TOptions, string?> listener) { return null; }
    }

    /// <summary>
    /// Read-only Dapper view of the V1 SQLite file. Instances come only from CreateFromFileAsync
    /// and own the open connection until DisposeAsync. Each query maps rows by column name onto the
    /// nested record classes.
    /// </summary>
    private class V1DatabaseSchema : IAsyncDisposable
    {
        /// <summary>
        /// Single shared instances, registered with Dapper on every CreateAsync call.
        /// </summary>
        private static readonly KHashTypeMapper s_hashTypeMapper = new();
        private static readonly DateTimeOffsetHandler s_dateTimeOffsetHandler = new();
        private static readonly GuidHandler s_guidHandler = new();
        private static readonly TimeSpanHandler s_timeSpanHandler = new();

        private readonly SqliteConnection _connection;

        private V1DatabaseSchema(SqliteConnection connection)
        {
            _connection = connection;
        }

        public static async Task<V1DatabaseSchema> CreateFromFileAsync(FileReference file, CancellationToken cancellationToken = default)
        {
            // Microsoft.Data.Sqlite's default mode creates a missing file, so a missing database
            // shows up later as a failed query, not as a failed open.
            string connectionString = $"Data Source={file}";
            return await CreateAsync(connectionString, cancellationToken);
        }

        private static async Task<V1DatabaseSchema> CreateAsync(string connectionString, CancellationToken cancellationToken)
        {
            // Dapper's SqlMapper registry is process-wide, so these handlers also apply to any
            // other Dapper query in the process for these types; registering again for the same
            // type replaces the earlier handler.
            SqlMapper.AddTypeHandler(s_hashTypeMapper);
            SqlMapper.AddTypeHandler(s_dateTimeOffsetHandler);
            SqlMapper.AddTypeHandler(s_guidHandler);
            SqlMapper.AddTypeHandler(s_timeSpanHandler);

            var connection = new SqliteConnection(connectionString);

            try
            {
                // If opening fails, the connection is disposed before the exception is rethrown,
                // so no half-open connection remains.
                await connection.OpenAsync(cancellationToken);
                return new V1DatabaseSchema(connection);
            }
            catch
            {
                await connection.DisposeAsync();
                throw;
            }
        }

        /// <summary>
        /// Stores DateTimeOffset as text; Parse and ToString both use the current culture's format,
        /// and a non-text column value throws InvalidCastException in the cast.
        /// </summary>
        private class DateTimeOffsetHandler : SqlMapper.TypeHandler<DateTimeOffset>
        {
            public override DateTimeOffset Parse(object value)
            {
                return DateTimeOffset.Parse((string)value);
            }

            public override void SetValue(IDbDataParameter parameter, DateTimeOffset value)
            {
                parameter.Value = value.ToString();
            }
        }

        /// <summary>
        /// Guids are stored as text in the hyphenated "D" form, for example 8-4-4-4-12 hex digits;
        /// Guid.Parse also accepts other standard forms on read.
        /// </summary>
        private class GuidHandler : SqlMapper.TypeHandler<Guid>
        {
            public override Guid Parse(object value)
            {
                return Guid.Parse((string)value);
            }

            public override void SetValue(IDbDataParameter parameter, Guid value)
            {
                parameter.Value = value.ToString();
            }
        }

        /// <summary>
        /// TimeSpan round-trips through its constant text form, for example "06:00:00" for six
        /// hours or "1.00:00:00" for a day.
        /// </summary>
        private class TimeSpanHandler : SqlMapper.TypeHandler<TimeSpan>
        {
            public override TimeSpan Parse(object value)
            {
                return TimeSpan.Parse((string)value);
            }

            public override void SetValue(IDbDataParameter parameter, TimeSpan value)
            {
                parameter.Value = value.ToString();
            }
        }

        /// <summary>
        /// KHash values are read from and written to text columns; on write the parameter is typed
        /// as a fixed-length ANSI string.
        /// </summary>
        private class KHashTypeMapper : SqlMapper.TypeHandler<KHash>
        {
            public override KHash Parse(object value)
            {
                return KHash.Parse((string)value);
            }

            public override void SetValue(IDbDataParameter parameter, KHash value)
            {
                parameter.DbType = DbType.AnsiStringFixedLength;
                parameter.Value = value.ToString();
            }
        }

        /// <summary>
        /// SELECT * lets Dapper fill properties by matching column names; columns without a
        /// matching property are ignored, and properties without a column keep their initializer.
        /// </summary>
        public Task<IEnumerable<InstallationRecord>> GetInstallationRecords()
        {
            return _connection.QueryAsync<InstallationRecord>("SELECT * FROM InstallationRecords");
        }

        public Task<IEnumerable<ConfigurationRecord>> GetConfigurationRecords()
        {
            return _connection.QueryAsync<ConfigurationRecord>("SELECT * FROM ConfigurationRecords");
        }

        public Task<IEnumerable<InstallationConfigurationRecord>> GetInstallationConfigurationRecords()
        {
            return _connection.QueryAsync<InstallationConfigurationRecord>("SELECT * FROM InstallationConfigurationRecords");
        }

        public Task<IEnumerable<ProductCacheRecord>> GetProductCacheRecords()
        {
            return _connection.QueryAsync<ProductCacheRecord>("SELECT * FROM ProductCacheRecords");
        }

        public Task<IEnumerable<BranchCacheRecord>> GetBranchCacheRecords()
        {
            return _connection.QueryAsync<BranchCacheRecord>("SELECT * FROM BranchCacheRecords");
        }

        public Task<IEnumerable<WizardRecord>> GetWizardRecords()
        {
            return _connection.QueryAsync<WizardRecord>("SELECT * FROM WizardRecords");
        }

        public Task<IEnumerable<WizardVariableRecord>> GetWizardVariableRecords()
        {
            return _connection.QueryAsync<WizardVariableRecord>("SELECT * FROM WizardVariableRecords");
        }

        /// <summary>
        /// Closes the connection opened in CreateAsync.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await _connection.DisposeAsync();
        }

        #region Nested Structs
        /// <summary>
        /// Row shape of ProductCacheRecords; the "= null!" initializers only mark the properties as
        /// non-null for the compiler until Dapper fills them.
        /// </summary>
        public class ProductCacheRecord
        {
            public Guid Id { get; set; }
            public Guid ProductId { get; set; }
            public string ProductName { get; set; } = null!;
            public string ProductExecutable { get; set; } = null!;
            public string ProductIcon { get; set; } = null!;
            public string? ProductAuthor { get; set; } = "";
            public string GlobalLaunchArguments { get; set; } = "";
            public bool RequiresAdministrator { get; set; }
            public string Suite { get; set; } = "";
        }

        public class BranchCacheRecord
        {
            public Guid Id { get; set; }
            public Guid ProductId { get; set; }
            public string BranchId { get; set; } = null!;
            public string BranchName { get; set; } = null!;
        }

        /// <summary>
        /// BranchId is text and is upper-cased in place before the V2 branch lookup; Version is the
        /// string handed to GetVersionByServerIdAsync.
        /// </summary>
        public class InstallationRecord
        {
            public Guid Id { get; set; }
            public string InstallationPath { get; set; } = null!;
            public Guid ProductId { get; set; }
            public string BranchId { get; set; } = null!;
            public string Version { get; set; } = null!;
            public string VendorSpec { get; set; } = null!;
            public string LaunchArguments { get; set; } = "";
            public bool IsUpdateAvailable { get; set; }
            public DateTimeOffset Timestamp { get; set; }
        }

        /// <summary>
        /// Key is the lookup that decides whether a row is skipped as already present in the V2
        /// store.
        /// </summary>
        public class ConfigurationRecord
        {
            public Guid Id { get; set; }
            public string Key { get; set; } = null!;
            public string Value { get; set; } = null!;
        }

        /// <summary>
        /// InstallationId holds the V1 installation Guid, which is matched against
        /// InstallationRecord.Id.
        /// </summary>
        public class InstallationConfigurationRecord
        {
            public Guid Id { get; set; }
            public Guid InstallationId { get; set; }
            public string Key { get; set; } = null!;
            public string Value { get; set; } = null!;
        }

        public class WizardRecord
        {
            public Guid Id { get; set; }
            public Guid BranchId { get; set; }
            public string FileName { get; set; } = null!;
            public EBranchWizardFileFormat Format { get; set; }
        }

        /// <summary>
        /// Order gives each variable's position within the wizard named by WizardId.
        /// </summary>
        public class WizardVariableRecord
        {
            public Guid Id { get; set; }

            public Guid WizardId { get; set; }
            public int Order { get; set; }
            public string Key { get; set; } = null!;
            public string DisplayName { get; set; } = null!;
            public string? DefaultValue { get; set; }
            public string? PersistenceId { get; set; }

            public EBranchWizardFieldType Type { get; set; }
            public WizardRecord? Wizard { get; set; } = null!;
        }

        /// <summary>
        /// Read from the database by numeric value, so the member order fixes the mapping: Unknown
        /// is 0, Json 1, Ini 2, Yaml 3 and Custom 4; reordering members changes how stored rows
        /// read.
        /// </summary>
        public enum EBranchWizardFileFormat
        {
            Unknown,
            Json,
            Ini,
            Yaml,
            Custom
        }

        /// <summary>
        /// Also read by numeric value: Unknown 0 through Directory 6, so new members must go at the
        /// end to keep stored values meaning the same.
        /// </summary>
        public enum EBranchWizardFieldType
        {
            Unknown,
            String,
            Integer,
            Boolean,
            ConnectionString,
            File,
            Directory
        }
        #endregion
    }
}
