namespace codelanguage;

/// <summary>
/// Account privilege level; ordered so that a higher role compares greater.
/// </summary>
public enum AccountRole
{
    Member,
    Admin,
    Owner
}
