/*
 * Appends local-time, level-tagged UTF-8 lines to one file under roaming application data,
 * recreating the folder before each write. Any I/O failure is swallowed, so none of these methods
 * throw.
 */
using System.IO;

namespace TaskBoard.Services;

/// <summary>
/// 简单文件日志记录
/// 日志文件位于 AppData\Roaming\TaskBoard\logs\taskboard.log
/// </summary>
public static class LogService
{
    private static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TaskBoard", "logs");

    private static readonly string LogPath = Path.Combine(LogDir, "taskboard.log");

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        try
        {
            Directory.CreateDirectory(LogDir);
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}\n";
            File.AppendAllText(LogPath, line, System.Text.Encoding.UTF8);
        }
        catch
        {
            // 日志写入失败不影响主流程
        }
    }
}
