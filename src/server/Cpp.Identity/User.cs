/*
 * Holds a user account record. The constructor marks the account active and stamps CreatedAt with
 * the current UTC time. Email, Role and LastLoginAt keep their default values until set, and
 * ToString omits the password hash.
 */
using System;

namespace codelanguage;

public class User
{
    public int UserId { get; set; }
    public string Username { get; set; }
    public string PasswordHash { get; set; }
    public string Email { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastLoginAt { get; set; }

    public AccountRole Role { get; set; }

    public User(int userId, string username, string passwordHash)
    {
        UserId = userId;
        Username = username;
        PasswordHash = passwordHash;
        IsActive = true;
        CreatedAt = DateTime.UtcNow;
    }

    public override string ToString()
        => $"User(Id={UserId}, Username={Username}, Email={Email}, Active={IsActive})";
}
