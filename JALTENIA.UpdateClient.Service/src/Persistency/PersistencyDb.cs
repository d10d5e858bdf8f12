using Dapper;
using JALTENIA.UpdateClient.Service.Configuration;
using Klukule.IO;
using Microsoft.Data.Sqlite;

namespace JALTENIA.UpdateClient.Service.Persistency;

internal sealed class PersistencyDb : IPersistencyDb
{
    /// <summary>
    /// Position is the schema version: entry i upgrades the schema from version i to i+1, and
    /// user_version records how many have run. New migrations must be appended, because reordering
    /// or inserting would make existing databases skip or repeat steps. For example, a database at
    /// version 3 runs AddInstallationRecords through AddBranchPermission and ends at 9.
    /// </summary>
    private static readonly List<IMigration> s_migrations =
    [
        new Migrations.Initial(),
        new Migrations.AddConfigurationPersistency(),
        new Migrations.AddWizards(),
        new Migrations.AddInstallationRecords(),
        new Migrations.CacheLatestVersion(),
        new Migrations.AddShortcutIconIndexAndProductPermission(),
        new Migrations.AddLeaseStatusFlag(),
        new Migrations.AddProductDefaultInstallationFolder(),
        new Migrations.AddBranchPermission()
    ];

    /// <summary>
    /// Opened and fully migrated before the constructor receives it. For an in-memory database the
    /// data lives only as long as this connection.
    /// </summary>
    private readonly SqliteConnection _connection;

    /// <summary>
    /// Static handler instances registered with Dapper's process-wide SqlMapper, so they also apply
    /// to any other Dapper use in the process.
    /// </summary>
    private static readonly KHashTypeMapper s_hashTypeMapper = new();
    private static readonly DateTimeOffsetHandler s_dateTimeOffsetHandler = new();
    private static readonly GuidHandler s_guidHandler = new();
    private static readonly TimeSpanHandler s_timeSpanHandler = new();

    /// <summary>
    /// Stores a KHash as its string form and reads it back through KHash.Parse; the (string) cast
    /// throws for a column that is not text, including NULL.
    /// </summary>
    private class KHashTypeMapper : SqlMapper.TypeHandler<KHash>
    {
        public override KHash Parse(object value) => KHash.Parse((string)value);
        public override void SetValue(System.Data.IDbDataParameter parameter, KHash value)
        {
            // The parameter type is set explicitly instead of being inferred from the value.
            parameter.DbType = System.Data.DbType.AnsiStringFixedLength;
            parameter.Value = value.ToString();
        }
    }
    private class DateTimeOffsetHandler : SqlMapper.TypeHandler<DateTimeOffset>
    {
        /// <summary>
        /// Written with the current culture's default format and parsed with the current culture,
        /// so reads and writes have to agree on culture.
        /// </summary>
        public override DateTimeOffset Parse(object value) => DateTimeOffset.Parse((string)value);
        public override void SetValue(System.Data.IDbDataParameter parameter, DateTimeOffset value) => parameter.Value = value.ToString();
    }
    private class GuidHandler : SqlMapper.TypeHandler<Guid>
    {
        /// <summary>
        /// Writes the default hyphenated form, e.g. "00000000-0000-0000-0000-000000000000", which
        /// Guid.Parse accepts. Lookups on GUID columns therefore match only rows written through
        /// this handler.
        /// </summary>
        public override Guid Parse(object value) => Guid.Parse((string)value);
        public override void SetValue(System.Data.IDbDataParameter parameter, Guid value) => parameter.Value = value.ToString();
    }
    private class TimeSpanHandler : SqlMapper.TypeHandler<TimeSpan>
    {
        /// <summary>
        /// TimeSpan.ToString() uses the invariant constant format, e.g. 90 minutes becomes
        /// "01:30:00", which TimeSpan.Parse reads back.
        /// </summary>
        public override TimeSpan Parse(object value) => TimeSpan.Parse((string)value);
        public override void SetValue(System.Data.IDbDataParameter parameter, TimeSpan value) => parameter.Value = value.ToString();
    }

    /// <summary>
    /// Reached only from CreateAsync, after the connection is open and the schema is current.
    /// </summary>
    private PersistencyDb(SqliteConnection connection)
    {
        _connection = connection;
    }
    /// <inheritdoc />
    public void Dispose()
    {
        // Closes the shared connection; any later query on this instance fails, and an in-memory
        // database is discarded.
        _connection.Dispose();
    }

    /// <summary>
    /// Each call gets a separate empty database, which the full migration list brings from version
    /// 0 to the latest.
    /// </summary>
    public static async Task<PersistencyDb> CreateInMemoryAsync(CancellationToken cancellationToken = default)
    {
        return await CreateAsync("Data Source=:memory:", cancellationToken);
    }
    public static async Task<PersistencyDb> CreateFromFileAsync(FileReference file, CancellationToken cancellationToken = default)
    {
        // The file reference's string form goes straight into the connection string. A file that
        // does not exist yet starts at user_version 0, so all migrations run.
        return await CreateAsync($"Data Source={file}", cancellationToken);
    }
    public static Task<PersistencyDb> CreateFromDefaultFileAsync(CancellationToken cancellationToken = default)
    {
        // Same as CreateFromFileAsync, with the application's configured database file.
        return CreateFromFileAsync(ClientApp.DatabaseFile, cancellationToken);
    }
    private static async Task<PersistencyDb> CreateAsync(string connectionString, CancellationToken cancellationToken)
    {
        // Register type handlers needed to persist properly
        SqlMapper.AddTypeHandler(s_hashTypeMapper);
        // Handlers must be in place before the migrations and queries below run. Calling a factory
        // again registers the same static instances again.
        SqlMapper.AddTypeHandler(s_dateTimeOffsetHandler);
        SqlMapper.AddTypeHandler(s_guidHandler);
        SqlMapper.AddTypeHandler(s_timeSpanHandler);

        var connection = new SqliteConnection(connectionString);
        // Any failure while opening or migrating disposes the connection before rethrowing, so a
        // failed factory call leaves no open handle.
        try
        {
            await connection.OpenAsync(cancellationToken);

            // A fresh database reports 0, which is the number of migrations already applied.
            var userVersion = await connection.ExecuteScalarAsync<int>("PRAGMA user_version;");
            // Starts at the first unapplied migration. If the stored version is already at or past
            // the list's count, no migrations run and the schema is used as is. Example: version 7
            // runs indexes 7 and 8 and ends at 9.
            for (int i = userVersion; i < s_migrations.Count; i++)
            {
                // The database schema is outdated, upgrade it
                var transaction = await connection.BeginTransactionAsync(cancellationToken);

                try
                {
                    // The migration and the version bump share one transaction, so a failure rolls
                    // back both and the next start retries the same step. Earlier steps are
                    // already committed: a failure at index 5 leaves the database at version 5.
                    await s_migrations[i].ApplyAsync(connection, cancellationToken);
                    await connection.ExecuteAsync($"PRAGMA user_version = {i + 1};", cancellationToken);

                    await transaction.CommitAsync(cancellationToken);
                }
                catch
                {
                    await transaction.RollbackAsync(cancellationToken);
                    // Rethrown to the outer catch, which disposes the connection; the caller gets
                    // the exception and no instance.
                    throw;
                }
            }

            // Ownership of the open connection passes to the instance.
            return new PersistencyDb(connection);
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    internal static KHash GetServerHash(Uri serverUri)
    {
        return KHash.Compute(serverUri.Host.ToLower());
    }

    #region Products

    /// <inheritdoc />
    public Task<IEnumerable<ProductRow>> GetProductsAsync()
    {
        return _connection.QueryAsync<ProductRow>($"SELECT * FROM Products;");
    }
    /// <inheritdoc />
    public Task<IEnumerable<ProductRow>> GetProductsAsync(KHash serverId)
    {
        // The KHash argument is bound as text through the registered handler, matching the text
        // form that inserts store.
        return _connection.QueryAsync<ProductRow>($"SELECT * FROM Products WHERE serverId = @ServerId;", new { ServerId = serverId});
    }
    /// <inheritdoc />
    public Task<ProductRow> GetProductAsync(int rowId)
    {
        // Returns the row type's default (null for a class) when no row has this Id.
        return _connection.QueryFirstOrDefaultAsync<ProductRow>($"SELECT * FROM Products WHERE Id = @Id;", new { Id = rowId });
    }
    /// <inheritdoc />
    public async Task<ProductRow> GetProductByServerIdAsync(Guid serverId)
    {
        // Despite its name, the argument is compared with the productId column, not serverId.
        return await _connection.QueryFirstOrDefaultAsync<ProductRow>($"SELECT * FROM Products WHERE productId = @ProductId;", new { ProductId = serverId });
    }
    /// <inheritdoc />
    public async Task UpdateProductAsync(ProductRow product)
    {
        // Overwrites every listed column from the object, keyed by its Id. If no row has that Id,
        // nothing changes and no error is raised, because the affected-row count is discarded.
        await _connection.ExecuteAsync(
            @"UPDATE Products
            SET serverId = @ServerId,
                productId = @ProductId,
                productName = @ProductName,
                productExecutable = @ProductExecutable,
                productIcon = @ProductIcon,
                productAuthor = @ProductAuthor,
                launchArguments = @LaunchArguments,
                requiresAdministrator = @RequiresAdministrator,
                isService = @IsService,
                suite = @Suite,
                isAvailable = @IsAvailable,
                shortcutIconIndex = @ShortcutIconIndex,
                productPermission = @ProductPermission,
                defaultInstallationPath = @DefaultInstallationPath
            WHERE Id = @Id;",
            product);
    }
    /// <inheritdoc />
    public async Task<int> InsertProductAsync(ProductRow product)
    {
        // The INSERT and SELECT last_insert_rowid() run as one command on the shared connection,
        // so the scalar is the Id of the row just inserted. The passed object's Id is not set.
        return await _connection.ExecuteScalarAsync<int>(
            @"INSERT INTO Products (serverId, productId, productName, productExecutable, productIcon, productAuthor, launchArguments, requiresAdministrator, isService, suite, isAvailable, shortcutIconIndex, productPermission, defaultInstallationPath)
            VALUES (@ServerId, @ProductId, @ProductName, @ProductExecutable, @ProductIcon, @ProductAuthor, @LaunchArguments, @RequiresAdministrator, @IsService, @Suite, @IsAvailable, @ShortcutIconIndex, @ProductPermission, @DefaultInstallationPath);
            SELECT last_insert_rowid();",
            product);
    }
    /// <inheritdoc />
    public async Task DeleteProductAsync(int id)
    {
        // Deleting an Id that does not exist affects no rows and raises no error.
        await _connection.ExecuteAsync($"DELETE FROM Products WHERE Id = @Id;", new { Id = id });
    }
    #endregion

    #region Branches

    /// <inheritdoc />
    public async Task<IEnumerable<BranchRow>> GetBranchesAsync()
    {
        return await _connection.QueryAsync<BranchRow>($"SELECT * FROM Branches;");
    }

    /// <inheritdoc />
    public async Task<IEnumerable<BranchRow>> GetBranchesAsync(int productId)
    {
        // Here productId is the local integer Products.Id, not the GUID stored in
        // Products.productId.
        return await _connection.QueryAsync<BranchRow>($"SELECT * FROM Branches WHERE productId = @ProductId;", new { ProductId = productId });
    }

    /// <inheritdoc />
    public async Task<BranchRow> GetBranchAsync(int id)
    {
        return await _connection.QueryFirstOrDefaultAsync<BranchRow>($"SELECT * FROM Branches WHERE Id = @Id;", new { Id = id });
    }

    /// <inheritdoc />
    public async Task<BranchRow> GetBranchByServerIdAsync(int productId, string serverId)
    {
        // The branchId column holds the server's string identifier, compared within one local
        // product.
        return await _connection.QueryFirstOrDefaultAsync<BranchRow>($"SELECT * FROM Branches WHERE productId = @ProductId AND branchId = @BranchId;", new { ProductId = productId, BranchId = serverId });
    }

    /// <inheritdoc />
    public async Task<int> InsertBranchAsync(BranchRow branch)
    {
        // Returns the new local Id, which version and wizard rows then use as their branchId.
        return await _connection.ExecuteScalarAsync<int>(
            @"INSERT INTO Branches (productId, branchId, name, isAvailable, branchPermission)
            VALUES (@ProductId, @BranchId, @Name, @IsAvailable, @BranchPermission);
            SELECT last_insert_rowid();",
            branch);
    }

    /// <inheritdoc />
    public async Task UpdateBranchAsync(BranchRow branch)
    {
        // Every column is rewritten from the object; a missing Id updates nothing.
        await _connection.ExecuteAsync(
            @"UPDATE Branches
            SET productId = @ProductId,
                branchId = @BranchId,
                name = @Name,
                isAvailable = @IsAvailable,
                branchPermission = @BranchPermission
            WHERE Id = @Id;",
            branch);
    }

    /// <inheritdoc />
    public async Task DeleteBranchAsync(int id)
    {
        await _connection.ExecuteAsync($"DELETE FROM Branches WHERE Id = @Id;", new { Id = id });
    }
    #endregion

    #region Versions
    /// <inheritdoc />
    public async Task<IEnumerable<VersionRow>> GetVersionsAsync()
    {
        return await _connection.QueryAsync<VersionRow>($"SELECT * FROM Versions;");
    }

    /// <inheritdoc />
    public async Task<IEnumerable<VersionRow>> GetVersionsAsync(int branchId)
    {
        // Filters on the local integer branch Id.
        return await _connection.QueryAsync<VersionRow>($"SELECT * FROM Versions WHERE branchId = @BranchId;", new { BranchId = branchId });
    }

    /// <inheritdoc />
    public async Task<VersionRow> GetVersionAsync(int id)
    {
        return await _connection.QueryFirstOrDefaultAsync<VersionRow>($"SELECT * FROM Versions WHERE Id = @Id;", new { Id = id });
    }

    /// <inheritdoc />
    public async Task<VersionRow> GetVersionByServerIdAsync(int branchId, string serverId)
    {
        // The server identifier is compared with versionName, not with the versionId column.
        return await _connection.QueryFirstOrDefaultAsync<VersionRow>($"SELECT * FROM Versions WHERE branchId = @BranchId AND versionName = @VersionId;", new { BranchId = branchId, VersionId = serverId });
    }

    /// <inheritdoc />
    public async Task<int> InsertVersionAsync(VersionRow version)
    {
        // Same insert-then-last_insert_rowid pattern; the returned value is the local Id.
        return await _connection.ExecuteScalarAsync<int>(
            @"INSERT INTO Versions (branchId, versionId, versionName, isLatest, isAvailable)
            VALUES (@BranchId, @VersionId, @VersionName, @IsLatest, @IsAvailable);
            SELECT last_insert_rowid();",
            version);
    }

    /// <inheritdoc />
    public async Task UpdateVersionAsync(VersionRow version)
    {
        // Rewrites the version row in full, including its latest and available flags.
        await _connection.ExecuteAsync(
            @"UPDATE Versions
            SET branchId = @BranchId,
                versionId = @VersionId,
                versionName = @VersionName,
                isLatest = @IsLatest,
                isAvailable = @IsAvailable
            WHERE Id = @Id;",
            version);
    }

    /// <inheritdoc />
    public async Task DeleteVersionAsync(int id)
    {
        await _connection.ExecuteAsync($"DELETE FROM Versions WHERE Id = @Id;", new { Id = id });
    }
    #endregion  

    #region GlobalConfiguration
    /// <inheritdoc />
    public async Task<IEnumerable<PersistencyRow>> GetPersistencyAsync()
    {
        // Returns every global key/value setting.
        return await _connection.QueryAsync<PersistencyRow>($"SELECT * FROM GlobalConfiguration;");
    }
    /// <inheritdoc />
    public async Task<PersistencyRow> GetPersistencyAsync(int id)
    {
        return await _connection.QueryFirstOrDefaultAsync<PersistencyRow>($"SELECT * FROM GlobalConfiguration WHERE Id = @Id;",
                new { Id = id});
    }
    /// <inheritdoc />
    public async Task<PersistencyRow> GetPersistencyAsync(string key)
    {
        // Without ORDER BY, when several rows share a key, which one is returned is not defined.
        return await _connection.QueryFirstOrDefaultAsync<PersistencyRow>($"SELECT * FROM GlobalConfiguration WHERE Key = @Key;", new { Key = key });
    }
    /// <inheritdoc />
    public async Task<int> InsertPersistencyAsync(PersistencyRow persistency)
    {
        // Returns the new row's Id; keys are not checked for duplicates here.
        return await _connection.ExecuteScalarAsync<int>(
            @"INSERT INTO GlobalConfiguration (key, value)
            VALUES (@Key, @Value);
            SELECT last_insert_rowid();",
            persistency);
    }
    /// <inheritdoc />
    public async Task<int> InsertPersistencyAsync(string key, string value)
    {
        // Convenience overload that builds the row and delegates to the row-based insert.
        var row = new PersistencyRow(key, value);
        return await InsertPersistencyAsync(row);
    }
    /// <inheritdoc />
    public async Task UpdatePersistencyAsync(PersistencyRow persistency)
    {
        await _connection.ExecuteAsync(
            @"UPDATE GlobalConfiguration
            SET key = @Key,
                value = @Value
            WHERE Id = @Id;",
            persistency);
    }
    /// <inheritdoc />
    public async Task DeletePersistencyAsync(int id)
    {
        await _connection.ExecuteAsync($"DELETE FROM GlobalConfiguration WHERE Id = @Id;", new { Id = id });
    }
    #endregion

    #region Wizard
    /// <inheritdoc />
    public async Task<IEnumerable<WizardFileRow>> GetWizardsAsync(int branchId)
    {
        // Lists the wizard files attached to one branch.
        return await _connection.QueryAsync<WizardFileRow>($"SELECT * FROM Wizards WHERE branchId = @BranchId;", new { BranchId = branchId });
    }

    /// <inheritdoc />
    public async Task<int> InsertWizardAsync(WizardFileRow wizard)
    {
        return await _connection.ExecuteScalarAsync<int>(
            @"INSERT INTO Wizards (branchId, wizardId, fileName, format)
            VALUES (@BranchId, @WizardId, @FileName, @Format);
            SELECT last_insert_rowid();",
            wizard);
    }

    /// <inheritdoc />
    public async Task UpdateWizardAsync(WizardFileRow wizard)
    {
        // Rewrites all columns of the wizard row with that Id.
        await _connection.ExecuteAsync(
            @"UPDATE Wizards
            SET branchId = @BranchId,
                wizardId = @WizardId,
                fileName = @FileName,
                format = @Format
            WHERE Id = @Id;",
            wizard);
    }

    /// <inheritdoc />
    public async Task DeleteWizardAsync(int id)
    {
        await _connection.ExecuteAsync($"DELETE FROM Wizards WHERE Id = @Id;", new { Id = id });
    }

    /// <inheritdoc />
    public async Task<IEnumerable<WizardFileEntryRow>> GetWizardEntriesAsync(int wizardId)
    {
        // Lists the field entries of one wizard from the WizardFields table.
        return await _connection.QueryAsync<WizardFileEntryRow>($"SELECT * FROM WizardFields WHERE wizardId = @WizardId;", new { WizardId = wizardId });
    }

    /// <inheritdoc />
    public async Task<int> InsertWizardEntryAsync(WizardFileEntryRow entry)
    {
        // order is quoted because it is an SQL keyword; the same quoting appears in the update
        // below.
        return await _connection.ExecuteScalarAsync<int>(
            @"INSERT INTO WizardFields (wizardId, entryId, 'order', key, defaultValue, displayName, type, persistenceId)
            VALUES (@WizardId, @EntryId, @Order, @Key, @DefaultValue, @DisplayName, @Type, @PersistenceId);
            SELECT last_insert_rowid();",
            entry);
    }

    /// <inheritdoc />
    public async Task UpdateWizardEntryAsync(WizardFileEntryRow entry)
    {
        await _connection.ExecuteAsync(
            @"UPDATE WizardFields
            SET wizardId = @WizardId,
                entryId = @EntryId,
                'order' = @Order,
                key = @Key,
                defaultValue = @DefaultValue,
                displayName = @DisplayName,
                type = @Type,
                persistenceId = @PersistenceId
            WHERE Id = @Id;",
            entry);
    }

    /// <inheritdoc />
    public async Task DeleteWizardEntryAsync(int id)
    {
        // Removes a single field entry.
        await _connection.ExecuteAsync($"DELETE FROM WizardFields WHERE Id = @Id;", new { Id = id });
    }
    #endregion

    #region Installations
    /// <inheritdoc />
    public async Task<IEnumerable<InstallationRow>> GetInstallationsAsync()
    {
        return await _connection.QueryAsync<InstallationRow>($"SELECT * FROM InstallationRecords;");
    }

    /// <inheritdoc />
    public async Task<InstallationRow> GetInstallationAsync(int id)
    {
        // Returns the default when no installation record has this Id.
        return await _connection.QueryFirstOrDefaultAsync<InstallationRow>($"SELECT * FROM InstallationRecords WHERE Id = @Id;", new { Id = id });
    }

    /// <inheritdoc />
    public async Task<int> InsertInstallationAsync(InstallationRow installation)
    {
        // Records an installation together with its update status flags and returns the new Id.
        return await _connection.ExecuteScalarAsync<int>(
            @"INSERT INTO InstallationRecords (productId, branchId, versionId, installationPath, installationArguments, newVersionAvailable, latestVersionId, updateFailed, repairFailed)
            VALUES (@ProductId, @BranchId, @VersionId, @InstallationPath, @InstallationArguments, @NewVersionAvailable, @LatestVersionId, @UpdateFailed, @RepairFailed);
            SELECT last_insert_rowid();",
            installation);
    }

    /// <inheritdoc />
    public async Task UpdateInstallationAsync(InstallationRow installation)
    {
        // Every status flag is rewritten, so callers must pass the full current record, not only
        // the changed fields.
        await _connection.ExecuteAsync(
            @"UPDATE InstallationRecords
            SET productId = @ProductId,
                branchId = @BranchId,
                versionId = @VersionId,
                installationPath = @InstallationPath,
                installationArguments = @InstallationArguments,
                newVersionAvailable = @NewVersionAvailable,
                latestVersionId = @LatestVersionId,
                updateFailed = @UpdateFailed,
                repairFailed = @RepairFailed
            WHERE Id = @Id;",
            installation);
    }

    /// <inheritdoc />
    public async Task DeleteInstallationAsync(int id)
    {
        await _connection.ExecuteAsync($"DELETE FROM InstallationRecords WHERE Id = @Id;", new { Id = id });
    }
    #endregion

    #region InstallationPersistency
    /// <inheritdoc />
    public async Task<IEnumerable<InstallationPersistencyRow>> GetInstallationPersistencyAsync(int installationId)
    {
        // Returns every key/value setting stored for one installation.
        return await _connection.QueryAsync<InstallationPersistencyRow>($"SELECT * FROM InstallationConfiguration WHERE installationId = @InstallationId;",
                new { InstallationId = installationId });
    }
    /// <inheritdoc />
    public async Task<InstallationPersistencyRow> GetInstallationPersistencyAsync(int installationId, string key)
    {
        // Looks up one key within one installation; the same key can exist under other
        // installations.
        return await _connection.QueryFirstOrDefaultAsync<InstallationPersistencyRow>($"SELECT * FROM InstallationConfiguration WHERE installationId = @InstallationId AND key = @Key;", new { InstallationId = installationId, Key = key });
    }
    /// <inheritdoc />
    public async Task<int> InsertInstallationPersistencyAsync(InstallationPersistencyRow persistency)
    {
        // Returns the new row's Id; no check is made for an existing key.
        return await _connection.ExecuteScalarAsync<int>(
            @"INSERT INTO InstallationConfiguration (installationId, key, value)
            VALUES (@InstallationId, @Key, @Value);
            SELECT last_insert_rowid();",
            persistency);
    }
    /// <inheritdoc />
    public async Task<int> InsertInstallationPersistencyAsync(int installationId, string key, string value)
    {
        // Builds the row and delegates to the row-based insert.
        var row = new InstallationPersistencyRow(installationId, key, value);
        return await InsertInstallationPersistencyAsync(row);
    }
    /// <inheritdoc />
    public async Task UpdateInstallationPersistencyAsync(InstallationPersistencyRow persistency)
    {
        // Rewrites installationId, key and value of the row with this Id.
        await _connection.ExecuteAsync(
            @"UPDATE InstallationConfiguration
            SET installationId = @InstallationId,
                key = @Key,
                value = @Value
            WHERE Id = @Id;",
            persistency);
    }
    /// <inheritdoc />
    public async Task DeleteInstallationPersistencyAsync(int id)
    {
        // Removes one setting by its own Id, not by installation or key.
        await _connection.ExecuteAsync($"DELETE FROM InstallationConfiguration WHERE Id = @Id;", new { Id = id });
    }
    #endregion
}
