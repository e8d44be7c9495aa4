using System.IO;
using System.Text;

namespace PostFor.Services;

/// <summary>
/// Writes PostFor's daily log, %LOCALAPPDATA%\PostFor\logs\postfor-yyyy-MM-dd.log, one
/// "[HH:mm:ss] message" line per entry. MainWindow.WriteLog and App.LogBootstrap go through
/// <see cref="Default"/>, so every part of the app writes the same file. Never throws.
/// </summary>
public sealed class AppLogger
{
    /// <summary>
    /// One lock for every instance, so the UI thread, the watchdog and the bootstrap trace never
    /// interleave half lines in the shared file.
    /// </summary>
    private static readonly object WriteLock = new();

    /// <summary>
    /// The file is named after the launch date, the same rule as MainWindow's log path, so a
    /// session that runs past midnight keeps writing to the first day's file.
    /// </summary>
    public static AppLogger Default { get; } = new();

    public AppLogger()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PostFor",
            "logs",
            $"postfor-{DateTime.Now:yyyy-MM-dd}.log"))
    {
    }

    public AppLogger(string logFilePath)
    {
        LogFilePath = logFilePath;
    }

    public string LogFilePath { get; }

    public void Write(string message)
    {
        try
        {
            var line = $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}";
            lock (WriteLock)
            {
                var folder = Path.GetDirectoryName(LogFilePath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                // ReadWrite sharing lets MainWindow's own File.AppendAllText fallback and log
                // viewers open the file while it is being written.
                using var stream = new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                var bytes = new UTF8Encoding(false).GetBytes(line);
                stream.Write(bytes, 0, bytes.Length);
            }
        }
        catch
        {
            // Logging must never turn a handled failure into a crash.
        }
    }

    public void Error(string message, Exception exception)
        => Write($"[ERROR] {message}: {exception}");
}
