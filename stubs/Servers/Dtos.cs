// Stand-in for the wire types of the update server (GUS) and the account server (UAC): the JSON shapes the
// update service's clients send and read (camelCase, enums as names), written from those clients' calls.
using System.Text.Json.Serialization;

namespace StubServers;

public enum ScriptType
{
    Unknown = 0,
    PreInstall = 1,
    PreUpdate = 2,
    PreRepair = 3,
    PreUninstall = 4,
    PostInstall = 5,
    PostUpdate = 6,
    PostRepair = 7,
    PostUninstall = 8,
}

public enum EBranchWizardFieldType
{
    Unknown = 0,
    String = 1,
    Integer = 2,
    Boolean = 3,
    ConnectionString = 4,
    File = 5,
    Directory = 6,
}

public enum EBranchWizardFileFormat
{
    Unknown = 0,
    Json = 1,
    Ini = 2,
    Yaml = 3,
    Custom = 4,
}

public enum DeviceTelemetryEvent
{
    Install = 0,
    UpdateCheck = 1,
    External = 2,
}

public class BuildInfo
{
    public string Version { get; set; } = "";
    public string Revision { get; set; } = "";
    public string Branch { get; set; } = "";
    public string BuildUser { get; set; } = "";
    public string BuildDate { get; set; } = "";
}

public class ProductListingDto
{
    public List<ProductEntryDto> Products { get; set; } = [];
}

public class ProductEntryDto
{
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string ProductExecutable { get; set; } = "";
    public string ProductIcon { get; set; } = "";
    public string ProductAuthor { get; set; } = "";
    public bool RequiresAdministrator { get; set; }
    public bool IsService { get; set; }
    public int ShortcutIconIndex { get; set; }
    public string GlobalLaunchArguments { get; set; } = "";
    public string Suite { get; set; } = "";
    public List<BranchEntryDto> Branches { get; set; } = [];
    public string ProductPermission { get; set; } = "";
    public string DefaultInstallationPath { get; set; } = "";
}

public class BranchEntryDto
{
    public Guid BranchId { get; set; }
    public string BranchName { get; set; } = "";
    public List<BranchWizardFileDto> Wizard { get; set; } = [];
    public List<VersionEntryDto> Versions { get; set; } = [];
    public string BranchPermission { get; set; } = "";
}

public class VersionEntryDto
{
    public Guid VersionId { get; set; }
    public string VersionName { get; set; } = "";
    public bool IsLatest { get; set; }
}

public class BranchWizardFileDto
{
    public Guid Id { get; set; }
    public EBranchWizardFileFormat Format { get; set; }
    public string FileName { get; set; } = "";
    public List<BranchWizardFileEntryDto> Entries { get; set; } = [];
}

public class BranchWizardFileEntryDto
{
    public Guid Id { get; set; }
    public int Order { get; set; }
    public EBranchWizardFieldType Type { get; set; }
    public string Key { get; set; } = "";
    public string DefaultValue { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PersistenceId { get; set; } = "";
}

public class BuildManifestRequest
{
    public string? LeaseId { get; set; }
    public string? Branch { get; set; }
    public string? CurrentVersion { get; set; }
    public string? TargetVersion { get; set; }
    public string? VendorSpec { get; set; }
}

public class Script
{
    public Guid ScriptId { get; set; }
    public ScriptType Type { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? VersionId { get; set; }
    public string Content { get; set; } = "";
}

public class PublicManifestDto
{
    public Guid ManifestId { get; set; }
    public Guid DepotId { get; set; }
    public List<FileEntry> Files { get; set; } = [];
    public byte[] EncryptionKey { get; set; } = [];
    public bool IsDelta { get; set; }
    public DateTimeOffset CreationTime { get; set; }
    public Dictionary<ScriptType, Script> Scripts { get; set; } = [];

    public class FileEntry
    {
        public string FileName { get; set; } = "";
        public string FileNameHash { get; set; } = "";
        public string FileHash { get; set; } = "";
        public ulong FileSize { get; set; }
        public bool IsDeleted { get; set; }
        public List<ChunkData> Chunks { get; set; } = [];
    }

    public class ChunkData
    {
        public string Hash { get; set; } = "";
        public uint Checksum { get; set; }
        public ulong Offset { get; set; }
        public uint Length { get; set; }
    }
}

public class AgentCheckVersionRequest
{
    public string? LeaseId { get; set; }
    public string? Branch { get; set; }
    public string? CurrentVersion { get; set; }
    public string? VendorSpec { get; set; }
}

public class AgentCheckVersionResponse
{
    public bool UpdateAvailable { get; set; }
    public string? UpdateVersion { get; set; }
}

public class AgentVersionResponse
{
    public string? Version { get; set; }
    public string? DownloadPath { get; set; }
}

public class DeviceTelemetryRequest
{
    public DeviceTelemetryEvent Event { get; set; }
    public string? HWID { get; set; }
    public string? InstallationPath { get; set; }
    public string? Branch { get; set; }
    public string? VendorSpec { get; set; }
    public string? Version { get; set; }
    public string? Alias { get; set; }
    public bool IsUninstall { get; set; }
    public ExternalTelemetryEvent? ExternalEvent { get; set; }
}

[JsonDerivedType(typeof(PassportUsageTelemetryEvent), "PassportUsage")]
[JsonDerivedType(typeof(PassportUsageExtendedTelemetryEvent), "PassportUsageExtended")]
public abstract class ExternalTelemetryEvent;

public class PassportUsageTelemetryEvent : ExternalTelemetryEvent
{
    public string Data { get; set; } = "";
}

public class PassportUsageExtendedTelemetryEvent : ExternalTelemetryEvent;

public class McpServerProfile
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public Uri? ServerUri { get; set; }
    public Uri? AuthenticationUri { get; set; }
    public Uri? StorageUri { get; set; }
}

public class AuthenticateDto
{
    public string? ServiceKey { get; set; }
    public bool IsAnonymous { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? Captcha { get; set; }
}

public class AuthenticateResponseDto
{
    public PublicSessionDto Session { get; set; } = null!;
    public string Token { get; set; } = "";
}

public class PublicSessionDto
{
    public Guid Id { get; set; }
    public DateTimeOffset ValidTo { get; set; }
}

public class ErrorMessageDto
{
    public int Level { get; set; }
    public string Code { get; set; } = "";
    public string Description { get; set; } = "";
}

public class UacPermission
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Note { get; set; } = "";
    public string DisplayName { get; set; } = "";
}
