/*
 * Appends timestamped lines to app.log under the user's local application data folder, and writes
 * a startup line with the process identity. LogStartup builds its line and hands it to Write.
 * Write serializes file access with a lock and swallows every failure, so calling code never sees
 * an exception from logging.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace GalmeLia.Services;


public static class AppDiagnostics
{
    /// <summary>
    /// Shared by every Write call so that threads of this process do not interleave or collide on
    /// the append.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly string LogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalmeLia", "Logs");

    public static string LogPath => Path.Combine(LogDirectory, "app.log");

    public static void LogStartup()
    {
        try
        {
            // Both objects hold native handles, and using releases them as soon as the startup
            // line is built.
            using var identity = WindowsIdentity.GetCurrent();
            using var process = Process.GetCurrentProcess();
            Write($"START version={typeof(AppDiagnostics).Assembly.GetName().Version}; " +
                  $"user={identity.Name}; sid={identity.User?.Value}; session={process.SessionId}; " +
                  $"is64bit={Environment.Is64BitProcess}");
        }
        catch (Exception ex)
        {
            // If the identity or process lookup fails, a shorter START line still marks the
            // launch.
            Write("START identity unavailable: " + ex.Message);
        }
    }

    public static void Write(string message)
    {
        try
        {
            lock (Sync)
            {
                // Creating the folder on every write costs little when it exists, and it recovers
                // if the folder was deleted while the app runs.
                Directory.CreateDirectory(LogDirectory);
                // Local time with milliseconds keeps close events in order; UTF8Encoding(false)
                // writes no byte order mark, so appended chunks never carry one mid-file.
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | {message}{Environment.NewLine}", new UTF8Encoding(false));
            }
        }
        catch
        {
            // Logowanie nie powinno blokować uruchamiania aplikacji.
        }
    }
}
