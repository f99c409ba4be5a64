namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Appends log lines to Server.log in the logs folder; the folder is created on the first write.
/// </summary>
public class FileLoggerWriter
{
    private readonly object _syncRoot = new object();

    public FileLoggerWriter(string logsDir)
    {
        FilePath = Path.Combine(logsDir, "Server.log");
    }

    public string FilePath { get; }

    public void Write(string level, string category, string message)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{category}] {message}{Environment.NewLine}";

        lock (_syncRoot)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.AppendAllText(FilePath, line);
        }
    }
}
