// Stand-in for the backend's user store: the seeded users and the accounts created through the
// API, with their passwords, checked at sign-in.
using System.Security.Claims;

namespace LannoDor.ApiServer;

public class Users
{
    private readonly object _lock = new();
    private readonly List<SeedUser> _users;

    public Users(IEnumerable<SeedUser> users)
    {
        _users = users.ToList();
    }

    public SeedUser? Find(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        lock (_lock) return _users.FirstOrDefault(u => string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The user whose email and password match, or null.</summary>
    public SeedUser? Check(string? email, string? password)
    {
        var user = Find(email);
        return user is not null && password is not null && user.Password == password ? user : null;
    }

    public SeedUser? Current(ClaimsPrincipal principal)
        => principal.Identity?.IsAuthenticated == true ? Find(principal.FindFirst("email")?.Value) : null;

    public SeedUser Add(SeedUser user)
    {
        lock (_lock)
        {
            if (user.Id == Guid.Empty) user.Id = Guid.NewGuid();
            _users.Add(user);
            return user;
        }
    }

    public void SetPassword(SeedUser user, string password)
    {
        lock (_lock) user.Password = password;
    }

    public void Remove(SeedUser user)
    {
        lock (_lock) _users.Remove(user);
    }
}
