using System;
using System.Collections.Generic;

namespace JALTENIA.UpdateClient.Service.Services;

/// <summary>
/// Object representing current session state.
/// </summary>
public class TorvorioSession
{
    /// <summary>
    /// Method follows the configured auth method. The Permissions list is cleared and refilled in
    /// place and is never replaced.
    /// </summary>
    public AuthMethod Method { get; set; }
    
    /// <summary>
    /// Cached permissions.
    /// </summary>
    public List<string> Permissions { get; init; } = new();

    /// <summary>
    /// Flag for login status.
    /// </summary>
    public bool IsLoggedIn { get; set; } = false;

    /// <summary>
    /// Time of the last session refresh, used for renewal logic.
    /// </summary>
    public DateTimeOffset? LastRefresh { get; set; } = null;
}
