/*
 * A thin HTTP front for IAuthenticationService. The challenge endpoint reports the session's auth
 * method, login state and permissions, read from AuthService.Session. Login forwards the username
 * and password and maps the result to 200 or 401. Logout hands off to the service and always
 * answers 200 once that call completes.
 */
using JALTENIA.UpdateClient.Service.Services;
using JALTENIA.UpdateClient.Service.Utilities;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace JALTENIA.UpdateClient.Service.Authentication;

/// <summary>
/// Authentication API
/// </summary>
[ApiController]
public class AuthenticationController : JalteniaControllerBase
{
  private IAuthenticationService AuthService;

  /// <summary>
  /// Constructor. Called by the IOC container.
  /// </summary>
  /// <param name="authenticationService">Authentication service</param>
  public AuthenticationController(IAuthenticationService authenticationService)
  {
    AuthService = authenticationService;
  }

  /// <summary>
  /// Get the current authentication status
  /// </summary>
  [HttpGet("/api/v1/authentication/challenge")]
  [ProducesResponseType<AuthenticationStatus>(StatusCodes.Status200OK)]
  public IActionResult AuthenticationChallenge()
  {
    TorvorioSession session = AuthService.Session;
    return Ok(new AuthenticationStatus
    {
      Method = session.Method,
      IsAuthenticated = session.IsLoggedIn,
      Permissions = session.Permissions
    });
  }

  /// <summary>
  /// Login using email + password
  /// </summary>
  [HttpPost("/api/v1/authentication/login")]
  public async Task<IActionResult> LoginAsync(
      [FromBody] LoginRequest request)
  {
    var (bSuccess, error) = await AuthService.AuthenticateAsync(request.Username, request.Password);
    // The message from the service is sent back either way: as the 200 body on success and as the
    // 401 body on failure.
    return bSuccess ? Ok(error) : Unauthorized(error);
  }

  /// <summary>
  /// Logout current session
  /// </summary>
  [HttpDelete("/api/v1/authentication/logout")]
  public async Task<IActionResult> LogoutAsync()
  {
    await AuthService.LogoutAsync();
    return Ok();
  }
}

/// <summary>
/// Body of the login POST. Both fields default to empty, so a field missing from the JSON reaches
/// the service as "" rather than null.
/// </summary>
public class LoginRequest
{
  public string Username { get; set; } = "";
  public string Password { get; set; } = "";
}

/// <summary>
/// Response of the challenge endpoint. Permissions starts as an empty list, so it serializes as []
/// unless something replaces it.
/// </summary>
public class AuthenticationStatus
{
  public AuthMethod Method { get; set; }
  public bool IsAuthenticated { get; set; } 
  public List<string> Permissions { get; set; } = new List<string>();
}
