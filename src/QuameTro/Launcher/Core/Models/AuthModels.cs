/*
 * Plain data shapes for an authentication reply: a token plus a user record, which defaults to an
 * empty object, not null.
 */
namespace QuameTro.Launcher.Core.Models;

public class UserInfo
{
    public int Id { get; set; }

    public string Username { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string Uuid { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }
}

public class AuthResponse
{
    public string Token { get; set; } = string.Empty;

    public UserInfo User { get; set; } = new();
}
