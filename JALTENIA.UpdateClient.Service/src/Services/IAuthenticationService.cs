/*
 * Holds the current TorvorioSession and signs in or out; sign-in returns a success flag paired
 * with an error string.
 */
namespace JALTENIA.UpdateClient.Service.Services;

public interface IAuthenticationService
{
    TorvorioSession Session { get; }

    Task<(bool Success, string Error)> AuthenticateAsync(string username, string password, CancellationToken cancellationToken = default);
    Task LogoutAsync(CancellationToken cancellationToken = default);
}
