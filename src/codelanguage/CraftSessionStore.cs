/*
 * Stores one saved sign-in (hub URL, username, session token, save time) as JSON in a single file,
 * by default under the user's local application data folder. Save writes it, Load reads it back
 * and Clear deletes it. Each resolves an optional path override the same way and swallows errors,
 * so callers see only null or no effect.
 */
using System;
using System.IO;
using System.Text.Json;

namespace codelanguage
{
    public static class CraftSessionStore
    {
        public static string DefaultPath => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "CraftPlusPlus",
            "pager-session.json");

        /// <summary>
        /// Returns null when the file is missing, unreadable or malformed, or when it lacks a
        /// username or token.
        /// </summary>
        public static CraftSavedSession Load(string path = null)
        {
            string target = ResolvePath(path);
            try
            {
                if (!File.Exists(target)) return null;
                string json = File.ReadAllText(target);
                CraftSavedSession session = JsonSerializer.Deserialize<CraftSavedSession>(json);
                if (session == null || string.IsNullOrWhiteSpace(session.Username) || string.IsNullOrWhiteSpace(session.SessionToken))
                {
                    return null;
                }
                return session;
            }
            catch
            {
                return null;
            }
        }

        public static void Save(string hubUrl, string username, string sessionToken, string path = null)
        {
            // A blank username or token writes nothing, so any existing file stays as it was.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(sessionToken)) return;
            string target = ResolvePath(path);
            try
            {
                string dir = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                CraftSavedSession session = new CraftSavedSession(
                    hubUrl ?? "",
                    username,
                    sessionToken,
                    DateTimeOffset.UtcNow);
                string json = JsonSerializer.Serialize(session);
                // Writing a sibling .tmp file and then moving it over the target means a failed
                // write leaves the previous file whole, not truncated.
                string temp = target + ".tmp";
                File.WriteAllText(temp, json);
                File.Move(temp, target, overwrite: true);
                // Outside Windows the file is limited to owner read and write, since it holds the
                // session token.
                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
            }
            catch
            {
                // Saved sign-in is a convenience feature; ignore persistence errors.
            }
        }

        public static void Clear(string path = null)
        {
            string target = ResolvePath(path);
            try
            {
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
            }
            catch
            {
                // Ignore.
            }
        }

        private static string ResolvePath(string path)
        {
            // A null, empty or whitespace path falls back to DefaultPath.
            if (!string.IsNullOrWhiteSpace(path)) return path;
            return DefaultPath;
        }
    }
}
