/*
 * Hashes passwords with PBKDF2-HMAC-SHA256 into a string of the form
 * "pbkdf2-sha256$iterations$base64 salt$base64 hash" and checks passwords against it.
 * VerifyPassword also accepts an older dot-separated format. NeedsRehash flags any hash not in the
 * current format at 600000 iterations, so callers can verify a password and then store a fresh
 * HashPassword result.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace codelanguage;

/// <summary>
/// Utility class for password hashing and verification using PBKDF2-HMAC-SHA256
/// </summary>
public class PasswordHasher
{
    private const int HashIterations = 600000;

    private const int LegacyHashIterations = 10000;

    /// <summary>
    /// Generates a random salt/seed for password hashing
    /// </summary>
    public static string GenerateSalt(int length = 32)
    {
        using (var rng = RandomNumberGenerator.Create())
        {
            // The result is base64 text: 32 bytes become 44 characters. When passed to
            // HashPassword, those 44 characters are used as the UTF-8 salt bytes.
            byte[] saltBytes = new byte[length];
            rng.GetBytes(saltBytes);
            return Convert.ToBase64String(saltBytes);
        }
    }

    /// <summary>
    /// Hashes a password with PBKDF2-HMAC-SHA256.
    /// Uses the given salt when provided, otherwise a fresh random salt.
    /// </summary>
    public static string HashPassword(string password, string salt = null)
    {
        // Without a salt, 32 random bytes are used. The salt is embedded in the result, so
        // verification never needs it separately.
        var saltBytes = string.IsNullOrEmpty(salt)
            ? RandomNumberGenerator.GetBytes(32)
            : Encoding.UTF8.GetBytes(salt);

        var derived = Rfc2898DeriveBytes.Pbkdf2(
            password,
            saltBytes,
            HashIterations,
            HashAlgorithmName.SHA256,
            32);

        return $"pbkdf2-sha256${HashIterations}${Convert.ToBase64String(saltBytes)}${Convert.ToBase64String(derived)}";
    }

    /// <summary>
    /// Verifies a password against a hash
    /// </summary>
    public static bool VerifyPassword(string password, string hash)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(hash))
            return false;

        try
        {
            if (hash.StartsWith("pbkdf2-sha256$", StringComparison.Ordinal))
            {
                var parts = hash.Split('$');
                // Iteration counts from 10000 to 2,000,000 are accepted, so hashes made with fewer
                // rounds still verify, while larger counts are refused.
                if (parts.Length != 4 ||
                    !int.TryParse(parts[1], out int iterations) ||
                    iterations < LegacyHashIterations ||
                    iterations > 2_000_000)
                    return false;

                byte[] saltBytes;
                byte[] expectedHashBytes;
                try
                {
                    saltBytes = Convert.FromBase64String(parts[2]);
                    expectedHashBytes = Convert.FromBase64String(parts[3]);
                }
                catch { return false; }

                // Salts under 16 bytes and hashes other than 32 bytes are rejected before the
                // costly derivation.
                if (saltBytes.Length < 16 || expectedHashBytes.Length != 32)
                    return false;

                var actual = Rfc2898DeriveBytes.Pbkdf2(
                    password,
                    saltBytes,
                    iterations,
                    HashAlgorithmName.SHA256,
                    expectedHashBytes.Length);

                return CryptographicOperations.FixedTimeEquals(actual, expectedHashBytes);
            }

            // Legacy format: base64(derived).salt
            var legacyParts = hash.Split('.');
            if (legacyParts.Length != 2)
                return false;

            byte[] legacySalt;
            try
            {
                legacySalt = Convert.FromBase64String(legacyParts[0]);
            }
            catch { return false; }

            // In the legacy format, the first part decodes to the expected derived bytes and the
            // second part is the salt text. Only a 32-byte value can match.
            var legacyDerived = Rfc2898DeriveBytes.Pbkdf2(
                password,
                Encoding.UTF8.GetBytes(legacyParts[1]),
                LegacyHashIterations,
                HashAlgorithmName.SHA256,
                legacySalt.Length);

            return legacySalt.Length == 32 && CryptographicOperations.FixedTimeEquals(legacyDerived, legacySalt);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true if the stored hash uses the legacy format or PBKDF2 below HashIterations
    /// and should be re-hashed on the next successful login.
    /// </summary>
    public static bool NeedsRehash(string hash)
    {
        // A null hash becomes empty and so needs a rehash. A hash such as
        // "pbkdf2-sha256$10000$..." also needs one, because 10000 is below 600000.
        var parts = (hash ?? "").Split('$');
        return parts.Length != 4
            || parts[0] != "pbkdf2-sha256"
            || !int.TryParse(parts[1], out int iterations)
            || iterations < HashIterations;
    }
}
