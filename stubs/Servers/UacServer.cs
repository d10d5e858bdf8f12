// Stand-in for the user account server (UAC): logs users in by password or service key (data/users.json),
// hands out random bearer tokens, and answers the session's permissions, renewal and logout.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace StubServers;

public sealed class UsersFile
{
    public List<UacPermission> Permissions { get; set; } = [];
    public List<UserEntry> Users { get; set; } = [];
    public List<ServiceKeyEntry> ServiceKeys { get; set; } = [];
}

public sealed class UserEntry
{
    public string Username { get; set; } = "";
    /// <summary>Null for users that sign in only with a service key.</summary>
    public string? Password { get; set; }
    public List<string> Permissions { get; set; } = [];
}

public sealed class ServiceKeyEntry
{
    public string Key { get; set; } = "";
    public string Username { get; set; } = "";
}

public sealed class UacServer
{
    private static readonly TimeSpan s_sessionLifetime = TimeSpan.FromHours(1);

    private readonly UsersFile _data;
    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    public UacServer(string dataDir)
    {
        _data = JsonSerializer.Deserialize<UsersFile>(File.ReadAllBytes(Path.Combine(dataDir, "users.json")), Catalog.JsonOptions)!;
    }

    public int UserCount => _data.Users.Count;

    public void Map(WebApplication app)
    {
        app.MapGet("api/v1/status/buildInfo", BuildInfoOfThisProgram.Get);

        app.MapPost("api/v1/Authentication/Login", (AuthenticateDto dto) =>
        {
            var username = dto.IsAnonymous
                ? _data.ServiceKeys.FirstOrDefault(k => k.Key == dto.ServiceKey && SameName(k.Username, dto.Username))?.Username
                : _data.Users.FirstOrDefault(u => SameName(u.Username, dto.Username) && u.Password != null && u.Password == dto.Password)?.Username;
            var user = _data.Users.FirstOrDefault(u => SameName(u.Username, username));
            if (user == null)
            {
                return Error("4010", "Neplatné přihlašovací údaje");
            }

            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var session = new Session(Guid.NewGuid(), user, DateTimeOffset.UtcNow + s_sessionLifetime);
            _sessions[token] = session;
            return Results.Ok(new AuthenticateResponseDto { Session = session.ToDto(), Token = token });
        });

        app.MapGet("api/v1/Session/Permissions", (HttpRequest request) =>
            FindSession(request, out _) is { } session
                ? Results.Ok(_data.Permissions.Where(p => session.User.Permissions.Contains(p.Name)))
                : Error("4011", "Neplatná nebo vypršelá relace"));

        app.MapGet("api/v1/Session/Renew", (HttpRequest request) =>
        {
            if (FindSession(request, out _) is not { } session)
            {
                return Error("4011", "Neplatná nebo vypršelá relace");
            }

            session.ValidTo = DateTimeOffset.UtcNow + s_sessionLifetime;
            return Results.Ok(session.ToDto());
        });

        app.MapDelete("api/v1/Authentication/Logout", (HttpRequest request) =>
            FindSession(request, out var token) != null && _sessions.TryRemove(token, out _)
                ? Results.Ok()
                : Error("4011", "Neplatná nebo vypršelá relace"));
    }

    private Session? FindSession(HttpRequest request, out string token)
    {
        var header = request.Headers.Authorization.ToString();
        token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : "";
        if (!_sessions.TryGetValue(token, out var session))
        {
            return null;
        }

        if (session.ValidTo < DateTimeOffset.UtcNow)
        {
            _sessions.TryRemove(token, out _);
            return null;
        }

        return session;
    }

    private static bool SameName(string? a, string? b) => a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static IResult Error(string code, string description) =>
        Results.Json(new ErrorMessageDto { Level = 2, Code = code, Description = description }, statusCode: StatusCodes.Status401Unauthorized);

    private sealed class Session(Guid id, UserEntry user, DateTimeOffset validTo)
    {
        public Guid Id { get; } = id;
        public UserEntry User { get; } = user;
        public DateTimeOffset ValidTo { get; set; } = validTo;

        public PublicSessionDto ToDto() => new() { Id = Id, ValidTo = ValidTo };
    }
}
