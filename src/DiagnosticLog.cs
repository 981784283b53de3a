/*
 * Appends timestamped records, with optional exception text, to a per-user log file under the
 * local application data folder. Once the next record would push the file past 8 MiB, the file is
 * renamed to a single ".1" backup. Oversized records are cut and marked as truncated. File work
 * happens under one lock, and any exception while writing is swallowed so logging never throws to
 * the caller.
 */
using System;
using System.IO;
using System.Text;

namespace codelanguage
{
    /// <summary>
    /// Writes bounded diagnostic records for unexpected IDE failures. A write
    /// failure must never replace the diagnostic currently being handled.
    /// </summary>
    public static class DiagnosticLog
    {
        private static readonly object Gate = new();
        private static readonly string LogPath = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "CraftPlusPlus", "logs", "ide.log");
        private static readonly string PreviousLogPath = LogPath + ".1";
        private const long MaximumLogFileBytes = 8L * 1024 * 1024;
        private const int MaximumRecordCharacters = 64 * 1024;

        public static string PathName => LogPath;

        public static void Write(string message, Exception? exception = null)
        {
            try
            {
                string? directory = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                string record = $"[{DateTimeOffset.Now:O}] {message}" +
                                (exception == null ? System.Environment.NewLine : System.Environment.NewLine + exception + System.Environment.NewLine);
                // The limit counts characters, so a 70,000-character record keeps its first 65,536
                // characters plus a truncation marker line.
                if (record.Length > MaximumRecordCharacters)
                    record = record.Substring(0, MaximumRecordCharacters) + System.Environment.NewLine + "[diagnostic record truncated]" + System.Environment.NewLine;

                lock (Gate)
                {
                    long recordBytes = Encoding.UTF8.GetByteCount(record);
                    // Rotation compares the existing size plus this record's UTF-8 byte count: an
                    // 8,388,000-byte file plus a 700-byte record exceeds 8,388,608, so the file is
                    // moved aside first. Any older backup is deleted, so at most one previous file
                    // survives.
                    if (File.Exists(LogPath) && new FileInfo(LogPath).Length + recordBytes > MaximumLogFileBytes)
                    {
                        if (File.Exists(PreviousLogPath)) File.Delete(PreviousLogPath);
                        File.Move(LogPath, PreviousLogPath);
                    }
                    File.AppendAllText(LogPath, record, Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
