using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

/// <summary>
/// Both properties are declared non-null but start unset, so callers must assign them.
/// </summary>
internal class SelfUpdateRequest
{
    /// <summary>
    /// Download URL of the new zip.
    /// </summary>
    public Uri DownloadUrl { get; set; } = null!;

    /// <summary>
    /// Version number this update downloads.
    /// </summary>
    public SemVer Version { get; set; } = null!;
}
