/*
 * Reports device telemetry: update checks, installs and uninstalls each send the installation
 * directory, branch Guid, version and vendor string, and a separate call forwards an
 * ExternalTelemetryEvent; every call returns a bool.
 */
using JALTENIA.UpdateClient.Service.ExternalTelemetry;
using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Services;

public interface IDeviceTelemetryService
{
    Task<bool> ReportUpdateCheckAsync(
        DirectoryReference installationDirectory,
        Guid branchId,
        string version,
        string vendorSpec
    );
    
    Task<bool> ReportInstallationAsync(
        DirectoryReference installationDirectory,
        Guid branchId,
        string version,
        string vendorSpec
    );
    
    Task<bool> ReportUninstallationAsync(
        DirectoryReference installationDirectory,
        Guid branchId,
        string version,
        string vendorSpec
    );

    Task<bool> ReportExternalTelemetryEventAsync(ExternalTelemetryEvent data);
}
