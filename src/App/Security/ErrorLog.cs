/*
 * Appends timestamped, leveled lines to a log file under the user's application-data folder and
 * keeps recent first lines in memory. The three public Log methods differ only in the level string
 * they pass to Write. Write formats the line, updates the queue and appends to disk under one
 * lock, which GetRecentEntries also takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Localization;

namespace App.Security;

public static class ErrorLog
{
    /// <summary>
    /// 1 MiB. Once the file is larger than this, the next write moves it to a single backup name,
    /// overwriting any earlier backup, and starts a fresh file.
    /// </summary>
    private const long MaxLogSize = 1048576L;

    private static readonly object _sync = new();
    private static readonly Queue<string> _recent = new();
    private static readonly string _logDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        StringTable.Text214(),
        StringTable.Text298());

    public static string LogDirectory => _logDirectory;

    private static string LogFilePath => Path.Combine(LogDirectory, StringTable.Text288());

    public static void LogInfo(string message)
    {
        Write(StringTable.Text289(), message);
    }

    public static void LogError(string message)
    {
        Write(StringTable.Text290(), message);
    }

    public static void LogException(string message, Exception? ex = null)
    {
        string text = ex != null
            ? message + StringTable.Text292() + ex.GetType().Name + StringTable.Text292() + ex.Message + StringTable.Text293() + ex.StackTrace
            : message;
        Write(StringTable.Text291(), text);
    }

    private static void Write(string level, string message)
    {
        string line = DateTime.Now.ToString(StringTable.Text294()) + StringTable.Text295() + level + StringTable.Text296() + message;

        lock (_sync)
        {
            // Only the first line goes into memory, so an exception's stack trace reaches the disk
            // but not GetRecentEntries; at most 40 entries are kept.
            _recent.Enqueue(line.Split('\n')[0]);
            while (_recent.Count > 40)
                _recent.Dequeue();

            // Disk errors are swallowed so that logging never throws to callers; the in-memory
            // entry has already been recorded.
            try
            {
                Directory.CreateDirectory(LogDirectory);
                var info = new FileInfo(LogFilePath);
                if (info.Exists && info.Length > MaxLogSize)
                    File.Move(LogFilePath, Path.Combine(LogDirectory, StringTable.Text297()), true);

                File.AppendAllText(LogFilePath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }
        }
    }

    public static IReadOnlyList<string> GetRecentEntries(int count = 25)
    {
        lock (_sync)
        {
            // Returns the newest entries, oldest first. For example, with 40 queued and count 25
            // it skips 15, and a count larger than the queue returns everything.
            return _recent.Skip(Math.Max(0, _recent.Count - count)).ToList();
        }
    }
}
