using System.Collections.Generic;
using Klukule.IO;
using JALTENIA.UpdateClient.Service.Http.Clients;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.UAC;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace JALTENIA.UpdateClient.Service.Services;

/// <summary>
/// Keeps one session per combination of auth method, service key and username. A one-second ticker
/// signs in service accounts and renews sessions when they are due.
/// </summary>
internal class AuthenticationService : IAuthenticationService, IHostedService, IAsyncDisposable
{
    /// <summary>
    /// Currently active session state.
    /// </summary>
    public TorvorioSession Session { get; } = new TorvorioSession();
    
    /// <summary>
    /// Hash of data for the current session
    /// Used to reset the session flags on settings change.
    /// </summary>
    private KHash SessionHash { get; set; } = KHash.Zero;

    private readonly IOptionsMonitor<ClientSettings> _options;
    private readonly IClock _clock;
    private readonly ILogger _logger;
    private readonly IUacHttpClient _uacHttpClient;
        
    /// <summary>
    /// Interval at which the session data is checked on re-authentication or refresh.
    /// </summary>
    private TimeSpan _sessionRefreshInterval = TimeSpan.Zero;

    /// <summary>
    /// Ticker object that triggers session refresh periodically.
    /// </summary>
    private readonly ITicker _sessionRefreshTicker;

    public AuthenticationService(IOptionsMonitor<ClientSettings> options, IClock clock,
        ILogger<AuthenticationService> logger, IUacHttpClient uacHttpClient)
    {
        _options = options;
        _clock = clock;
        _logger = logger;
        _uacHttpClient = uacHttpClient;
        // The zero initial delay only sets the first run. Later runs are spaced by the value
        // TickSessionUpdateAsync returns. Nothing runs until StartAsync.
        _sessionRefreshTicker = clock.AddTicker<AuthenticationService>(TimeSpan.Zero, TickSessionUpdateAsync, logger);
        
        // The current settings are applied before subscribing, so the session hash and the refresh
        // interval are valid from construction.
        OnSettingsChanged(_options.CurrentValue);
        options.OnChange(OnSettingsChanged);
    }
    
    /// <summary>
    /// Event callback for settings change, tracks the session hash and resets the session when settings like the
    /// service key or authentication method change.
    /// </summary>
    /// <param name="newSettings">The settings object with the new values.</param>
    private void OnSettingsChanged(ClientSettings newSettings)
    {
        var newSessionHash = CalculateSessionCacheKey(newSettings);
        // Only a change to the method, service key or username resets the session. Other changes,
        // such as the refresh interval, keep the current login.
        if (SessionHash != newSessionHash)
        {
            // Reset on settings change, invalidate cached session and tickers.
            SessionHash = newSessionHash;
            // Anonymous sessions count as logged in at once. The other methods wait for a sign-in
            // or the ticker.
            Session.IsLoggedIn = newSettings.AuthMethod is AuthMethod.Anonymous;
            Session.Method = newSettings.AuthMethod;
            Session.Permissions.Clear();
            Session.LastRefresh = null;
            // Drops the token so later requests don't carry the old identity.
            _uacHttpClient.SetBearerToken(null);
        }

        // Clamped to at least one minute: 30 seconds becomes 1 minute, and 5 minutes stays 5
        // minutes.
        _sessionRefreshInterval = newSettings.SessionRefreshInterval < TimeSpan.FromMinutes(1)
            ? TimeSpan.FromMinutes(1)
            : newSettings.SessionRefreshInterval;
    }
    
    private static KHash CalculateSessionCacheKey(ClientSettings settings)
    {
        // The password is not part of the key, so changing only the password does not reset the
        // session.
        return KHash.Compute($"{settings.AuthMethod.ToString()}:{settings.ServiceKey}:{settings.Username}");
    }

    /// <summary>
    /// Authenticate against our service.
    /// </summary>
    /// <param name="username">Service username</param>
    /// <param name="password">Service password</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>A tuple of success status and an error message</returns>
    public Task<(bool Success, string Error)> AuthenticateAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        return AuthenticateInternalAsync(username, password, false, cancellationToken);
    }

    /// <summary>
    /// Log out of UAC if the authentication method allows it.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // Only interactive sessions are logged out here. A service account session that was
        // dropped would be signed in again by the ticker on its next run.
        if (Session is not {IsLoggedIn: true, Method: AuthMethod.Interactive})
        {
            // Session is not active, or can't be logged out.
            return;
        }
        
        await LogoutInternalAsync(cancellationToken);
    }
    
    /// <summary>
    /// Internal logout method.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    private async Task LogoutInternalAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Logging out user");
            
            // A failed remote logout is only logged. The finally block clears the local state in
            // every case.
            await _uacHttpClient.LogoutAsync(cancellationToken);
            
            _logger.LogInformation("User logged out successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to log out user - clearing session locally");
        }
        finally
        {
            // Always invalidate the session locally regardless of outcome.
            Session.IsLoggedIn = false;
            Session.Permissions.Clear();
            Session.LastRefresh = null;
            _uacHttpClient.SetBearerToken(null);
        }
    }

    /// <summary>
    /// Internal authentication method.
    /// </summary>
    /// <param name="username">The username</param>
    /// <param name="password">The password</param>
    /// <param name="useAnonymousEndpoint">Use the anonymous endpoint?</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>A tuple of (success: bool, error: string) for caller</returns>
    private async Task<(bool Success, string Error)> AuthenticateInternalAsync(string username, string password, bool useAnonymousEndpoint, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Authenticating user {Username}", username);
        
            // Fetch session from UAC.
            var authResult = await _uacHttpClient.AuthenticateAsync(new AuthenticateDto
            {
                Username = username,
                Password = password,
                ServiceKey = _options.CurrentValue.ServiceKey,
                IsAnonymous = useAnonymousEndpoint,
                Captcha = ""
            }, cancellationToken);

            // Authenticate first.
            if (authResult.IsSuccess)
            {
                _logger.LogInformation("User {Username} authenticated successfully", username);
                // The permissions request takes no user argument, so the token has to be set
                // before it is sent.
                _uacHttpClient.SetBearerToken(authResult.Result.Token);
                _logger.LogInformation("Fetching permissions for user {Username}", username);
            
                // Fetch the permissions. 
                var permsResult = await _uacHttpClient.GetPermissionsAsync(cancellationToken);

                // Parse the permissions and fail on error.
                if (!permsResult.IsSuccess)
                {
                    _logger.LogWarning("Failed to fetch permissions for user {Username}: {Error}", username, permsResult.Error);
                    Session.Permissions.Clear();
                    Session.IsLoggedIn = false;
                    _uacHttpClient.SetBearerToken(null);
                    
                    return (false, permsResult.Error);
                }
                
                // Add the permissions and set log the user in.
                Session.Permissions.Clear();
                // Only names starting with "TORVORIO." are kept, ignoring case. For example,
                // "torvorio.update" is kept and "ADMIN" is dropped.
                Session.Permissions.AddRange(permsResult.Result.Select(p => p.Name).Where(p => p.StartsWith("TORVORIO.", StringComparison.OrdinalIgnoreCase)));
                Session.IsLoggedIn = true;
                
                // Update the session refresh timer.
                Session.LastRefresh = _clock.UtcNow;

                _logger.LogInformation("User {Username} permissions fetched successfully: {@Permissions}", username, Session.Permissions);
                
                return (true, "");
            }

            _logger.LogWarning("Failed to authenticate user {Username}: {Error}", username, authResult.Error);
            return (false, authResult.Error);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to authenticate the user");
            // Exceptions never reach the caller. They become a failure result with a fixed
            // message.
            return (false, "Neznámá chyba při autentizaci");
        }
    }

    /// <summary>
    /// Refresh the authentication session.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    private async Task RefreshSessionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Mark the last attempt.
            Session.LastRefresh = _clock.UtcNow;
            
            _logger.LogInformation("Refreshing session");
            var renewSuccess = await _uacHttpClient.RenewSessionAsync(cancellationToken);
            if (!renewSuccess)
            {
                _logger.LogWarning("Session renewal failed- clearing session locally");
                Session.IsLoggedIn = false;
                Session.Permissions.Clear();
                // With IsLoggedIn false, the next tick signs a service account in again. An
                // interactive user has to sign in by hand.
                Session.LastRefresh = null;
                _uacHttpClient.SetBearerToken(null);
            }
            else
            {
                _logger.LogInformation("Session refreshed successfully");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to refresh session");
        }
    }

    /// <summary>
    /// Check if we are overdue on the authentication status check.
    /// </summary>
    /// <returns>True if the session should be refreshed</returns>
    private bool IsTimeToRefresh()
    {
        // A session that has never been refreshed is due at once.
        if (Session.LastRefresh == null)
        {
            return true;
        }

        var timeSpentReferencingToken = _clock.UtcNow - Session.LastRefresh;
        // The comparison is strict. With a one-minute interval, a refresh 61 seconds ago is due
        // and one exactly 60 seconds ago is not.
        return timeSpentReferencingToken > _sessionRefreshInterval;
    }

    /// <summary>
    /// Session refresh ticker.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Timespan to the next execution.</returns>
    private async ValueTask<TimeSpan?> TickSessionUpdateAsync(CancellationToken cancellationToken)
    {
        switch (_options.CurrentValue.AuthMethod)
        {
            // Case order matters. A logged-out service account is handled here. The when clause
            // below applies to both methods, and a logged-out interactive session does nothing.
            case AuthMethod.ServiceAccount when Session is {IsLoggedIn: false}:
                // We use an anonymous endpoint to authenticate the user with their username.
                await AuthenticateInternalAsync(_options.CurrentValue.Username, "", true, cancellationToken);
                break;
            
            case AuthMethod.ServiceAccount or AuthMethod.Interactive when Session is {IsLoggedIn: true} && IsTimeToRefresh():
                await RefreshSessionAsync(cancellationToken);
                break;
            
            case AuthMethod.Anonymous:
                break;
        }

        // The tick rate is always one second. How often the session is renewed is decided by
        // IsTimeToRefresh.
        return TimeSpan.FromSeconds(1);
    }


    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _sessionRefreshTicker.StartAsync();
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return _sessionRefreshTicker.StopAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await _sessionRefreshTicker.DisposeAsync();
    }
}
