/*
 * Plain data-transfer classes without behavior, covering three areas: build information, UAC
 * authentication, and the GUS server's agent versions, telemetry, product listings and build
 * manifests. Most strings default to empty and lists to empty collections, so a payload missing
 * those fields still gives non-null values. Properties with no initializer stay null when absent.
 * The null! initializers only quiet the compiler's nullability warnings.
 */
using System;
using System.Collections.Generic;

namespace JALTENIA.UpdateClient.Service.Http.Clients.DTOs {
    public class BuildInfo {
        public string Version { get; set; } = string.Empty;
        public string Revision { get; set; } = string.Empty;
        public string Branch { get; set; } = string.Empty;
        public string BuildUser { get; set; } = string.Empty;
        /// <summary>
        /// Kept as text, so no date format is parsed or checked.
        /// </summary>
        public string BuildDate { get; set; } = string.Empty;
    }
}
namespace JALTENIA.UpdateClient.Service.Http.Clients.DTOs.UAC {
    public class AuthenticateDto {
        public string ServiceKey { get; set; } = "";
        public bool IsAnonymous { get; set; }
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string Captcha { get; set; } = "";
    }
    public class AuthenticateResponseDto {
        /// <summary>
        /// null! only silences the nullability warning; if a response lacks a session, this is
        /// still null.
        /// </summary>
        public PublicSessionDto Session { get; set; } = null!;
        public string Token { get; set; } = "";
    }
    public class ErrorMessageDto {
        public int Level { get; set; }
        public string Code { get; set; } = "";
        public string Description { get; set; } = "";
    }
    public class PublicSessionDto {
        public Guid Id { get; set; }
        /// <summary>
        /// Carries an offset, so expiry times from different time zones compare correctly.
        /// </summary>
        public DateTimeOffset ValidTo { get; set; }
    }
    public class StatusDto {
        public bool IsSuccess { get; set; }
        public string Message { get; set; } = "";
    }
    public class UacPermission {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string Note { get; set; } = "";
        public string DisplayName { get; set; } = "";
    }
}
namespace JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS {
    public class AgentVersionResponse {
        public string? Version { get; set; }
        public string? DownloadPath { get; set; }
    }

    public class DeviceTelemetryRequest {
        public DeviceTelemetryEvent Event { get; set; }
        public string? HWID { get; set; }
        public string? InstallationPath { get; set; }
        public string? Branch { get; set; }
        public string? VendorSpec { get; set; }
        public string? Version { get; set; }
        public string? Alias { get; set; }
        public bool IsUninstall { get; set; }
        /// <summary>
        /// Declared as the base type, so on serialization System.Text.Json writes the "$type"
        /// discriminator and the derived class's properties, such as Data for a passport usage
        /// event.
        /// </summary>
        public ExternalTelemetry.ExternalTelemetryEvent ExternalEvent { get; set; } = null!;
    }

    public class ProductListingDto {
        /// <summary>
        /// [] creates an empty List, so Products is not null unless a payload explicitly sets it to
        /// null.
        /// </summary>
        public List<ProductEntryDto> Products { get; set; } = [];
    }
    public class ProductEntryDto {
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string ProductExecutable { get; set; } = string.Empty;
        public string ProductIcon { get; set; } = string.Empty;
        public string ProductAuthor { get; set; } = string.Empty;
        public bool RequiresAdministrator { get; set; }
        public bool IsService { get; set; }
        public int ShortcutIconIndex { get; set; }
        public string GlobalLaunchArguments { get; set; } = string.Empty;
        public string Suite { get; set; } = string.Empty;
        public List<BranchEntryDto> Branches { get; set; } = [];
        public string ProductPermission { get; set; } = string.Empty;
        public string DefaultInstallationPath { get; set; } = string.Empty;
    }

    public class BranchEntryDto {
        public Guid BranchId { get; set; }
        public string BranchName { get; set; } = string.Empty;
        public List<BranchWizardFileDto> Wizard { get; set; } = [];
        public List<VersionEntryDto> Versions { get; set; } = [];
        public string BranchPermission { get; set; } = string.Empty;
    }

    public class VersionEntryDto {
        public Guid VersionId { get; set; }
        public string VersionName { get; set; } = string.Empty;
        public bool IsLatest { get; set; }
    }

    public class BranchWizardFileDto {
        public Guid Id { get; set; }
        public EBranchWizardFileFormat Format { get; set; }
        public string FileName { get; set; } = string.Empty;
        public List<BranchWizardFileEntryDto> Entries { get; set; } = [];
    }

    public class BranchWizardFileEntryDto {
        public Guid Id { get; set; }
        public int Order { get; set; }
        public EBranchWizardFieldType Type { get; set; }
        public string Key { get; set; } = string.Empty;
        public string DefaultValue { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string PersistenceId { get; set; } = string.Empty;
    }

    public class BuildManifestRequest {
        /// <summary>
        /// These strings have no initializer, so each is null until set; only CurrentVersion is
        /// declared nullable.
        /// </summary>
        public string LeaseId { get; set; }
        public string Branch { get; set; }
        public string? CurrentVersion { get; set; }
        public string TargetVersion { get; set; }
        public string VendorSpec { get; set; }
    }

    public class Script {
        public Guid ScriptId { get; set; }
        public ScriptType Type { get; set; }
        public Guid? BranchId { get; set; }
        public Guid? VersionId { get; set; }
        public string Content { get; set; } = "";
    }
    
    public class PublicManifestDto {
        public Guid ManifestId { get; set; }
        public Guid DepotId { get; set; }
        public List<FileEntry> Files { get; set; } = [];
        /// <summary>
        /// System.Text.Json sends a byte array as one Base64 string, not as an array of numbers.
        /// </summary>
        public byte[] EncryptionKey { get; set; }
        public bool IsDelta { get; set; }
        public DateTimeOffset CreationTime { get; set; }
        /// <summary>
        /// Keyed by script type, so a manifest holds at most one script of each type.
        /// </summary>
        public Dictionary<ScriptType, Script> Scripts { get; set; } = [];
        
        public class FileEntry {
            public string FileName { get; set; }
            public string FileNameHash { get; set; }
            public string FileHash { get; set; }
            /// <summary>
            /// FileSize is 64-bit, while each chunk's Length below is only 32-bit.
            /// </summary>
            public ulong FileSize { get; set; }
            public bool IsDeleted { get; set; }
            public List<ChunkData> Chunks { get; set; } = [];
        }

        /// <summary>
        /// Offset is 64-bit and Length 32-bit: a file may exceed 4 GiB, but one chunk covers at
        /// most 4,294,967,295 bytes.
        /// </summary>
        public class ChunkData {
            public string Hash { get; set; }
            public uint Checksum { get; set; }
            public ulong Offset { get; set; }
            public uint Length { get; set; }
        }
    }

    public class AgentCheckVersionRequest {
        public string LeaseId { get; set; }
        public string? Branch { get; set; }
        /// <summary>
        /// The version of the update agent
        /// </summary>
        public string CurrentVersion { get; set; }
        public string? VendorSpec { get; set; }
    }

    public class AgentCheckVersionResponse {
        public bool UpdateAvailable { get; set; }
        /// <summary>
        /// No initializer, so this is null when the response omits it.
        /// </summary>
        public string UpdateVersion { get; set; }
    }
}
