/*
 * Defines the client's SQLite schema as a series of migrations, each a class whose constructor
 * hands its SQL script to SqlMigration, which runs it through Dapper on the connection it is
 * given. The first script creates products, branches and versions; later ones add configuration,
 * wizard and installation tables, then widen existing tables with ALTER TABLE ADD COLUMN. Tables
 * link to each other through plain integer columns holding another table's Id, with no foreign key
 * constraints declared, so the code writing rows keeps those links consistent.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace JALTENIA.UpdateClient.Service.Persistency.Migrations;

/// <summary>
/// A migration that runs its SQL on the connection (inside the transaction the database opened for it).
/// </summary>
internal abstract class SqlMigration(string sql) : IMigration
{
    /// <summary>
    /// The whole script goes out as one command; Microsoft.Data.Sqlite runs each
    /// semicolon-separated statement in turn, so one migration may create several tables.
    /// </summary>
    public Task ApplyAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        return connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: cancellationToken));
    }
}

/// <summary>
/// Each table keeps its own integer Id next to the text ids it stores (productId, branchId,
/// versionId); Branches.productId and Versions.branchId hold the integer Id of the parent row.
/// </summary>
internal class Initial() : SqlMigration(
    @"CREATE TABLE Products (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        serverId TEXT NOT NULL,
        productId TEXT NOT NULL,
        productName TEXT NOT NULL,
        productExecutable TEXT NOT NULL,
        productIcon TEXT NOT NULL,
        productAuthor TEXT NOT NULL,
        launchArguments TEXT NOT NULL,
        requiresAdministrator INTEGER NOT NULL,
        isService INTEGER NOT NULL,
        suite TEXT NOT NULL,
        isAvailable INTEGER NOT NULL);
    CREATE TABLE Branches (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        productId INTEGER NOT NULL,
        branchId TEXT NOT NULL,
        name TEXT NOT NULL,
        isAvailable INTEGER NOT NULL);
    CREATE TABLE Versions (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        branchId INTEGER NOT NULL,
        versionId TEXT NOT NULL,
        versionName TEXT NOT NULL,
        isLatest INTEGER NOT NULL,
        isAvailable INTEGER NOT NULL);");

/// <summary>
/// Settings are stored as text key/value rows; the schema itself does not make key unique.
/// </summary>
internal class AddConfigurationPersistency() : SqlMigration(
    @"CREATE TABLE GlobalConfiguration (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        key TEXT NOT NULL,
        value TEXT NOT NULL);");

/// <summary>
/// A wizard's fields go with it: the trigger deletes them whether or not foreign keys are enforced.
/// </summary>
internal class AddWizards() : SqlMigration(
    @"CREATE TABLE Wizards (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        branchId INTEGER NOT NULL,
        wizardId TEXT NOT NULL,
        fileName TEXT NOT NULL,
        format INTEGER NOT NULL);
    CREATE TABLE WizardFields (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        wizardId INTEGER NOT NULL,
        entryId TEXT NOT NULL,
        'order' INTEGER NOT NULL,
        key TEXT NOT NULL,
        defaultValue TEXT NOT NULL,
        displayName TEXT NOT NULL,
        type INTEGER NOT NULL,
        persistenceId TEXT NOT NULL);
    CREATE TRIGGER DeleteWizardFields AFTER DELETE ON Wizards
    BEGIN
        DELETE FROM WizardFields WHERE wizardId = OLD.Id;
    END;");

/// <summary>
/// An installation points at its product, branch and version by their integer row Ids; its
/// configuration rows point back at it through installationId.
/// </summary>
internal class AddInstallationRecords() : SqlMigration(
    @"CREATE TABLE InstallationRecords (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        productId INTEGER NOT NULL,
        branchId INTEGER NOT NULL,
        versionId INTEGER NOT NULL,
        installationPath TEXT NOT NULL,
        installationArguments TEXT NOT NULL);
    CREATE TABLE InstallationConfiguration (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        installationId INTEGER NOT NULL,
        key TEXT NOT NULL,
        value TEXT NOT NULL);");

/// <summary>
/// Existing installations get newVersionAvailable 0, and latestVersionId, being nullable, starts as
/// NULL.
/// </summary>
internal class CacheLatestVersion() : SqlMigration(
    @"ALTER TABLE InstallationRecords ADD COLUMN newVersionAvailable INTEGER NOT NULL DEFAULT 0;
    ALTER TABLE InstallationRecords ADD COLUMN latestVersionId INTEGER NULL;");

/// <summary>
/// SQLite adds a NOT NULL column only with a non-null default, so existing products get icon index
/// 0 and an empty permission.
/// </summary>
internal class AddShortcutIconIndexAndProductPermission() : SqlMigration(
    @"ALTER TABLE Products ADD COLUMN shortcutIconIndex INTEGER NOT NULL DEFAULT 0;
    ALTER TABLE Products ADD COLUMN productPermission TEXT NOT NULL DEFAULT '';");

/// <summary>
/// Both flags start at 0 for installations recorded before this migration.
/// </summary>
internal class AddLeaseStatusFlag() : SqlMigration(
    @"ALTER TABLE InstallationRecords ADD COLUMN updateFailed INTEGER NOT NULL DEFAULT 0;
    ALTER TABLE InstallationRecords ADD COLUMN repairFailed INTEGER NOT NULL DEFAULT 0;");

/// <summary>
/// Existing products get an empty default installation path.
/// </summary>
internal class AddProductDefaultInstallationFolder() : SqlMigration(
    @"ALTER TABLE Products ADD COLUMN defaultInstallationPath TEXT NOT NULL DEFAULT '';");

/// <summary>
/// Existing branches get an empty permission.
/// </summary>
internal class AddBranchPermission() : SqlMigration(
    @"ALTER TABLE Branches ADD COLUMN branchPermission TEXT NOT NULL DEFAULT '';");
