/*
 * Appends timestamped, level-tagged lines to one file per day in the log folder. Writes go through
 * a single lock, and every failure is swallowed so logging never throws to callers.
 */
namespace RdpAssist.Client.Infrastructure;

public static class Log
{
    private static readonly Lock Gate = new();

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    /// <summary>
    /// When an exception is given, its full ToString, stack trace included, follows the message.
    /// </summary>
    public static void Error(string msg, Exception? ex = null) => Write("ERROR", ex == null ? msg : $"{msg}: {ex}");

    private static void Write(string level, string msg)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}{Environment.NewLine}";
            lock (Gate)
                File.AppendAllText(Path.Combine(AppPaths.LogDir, $"client-{DateTime.Now:yyyyMMdd}.log"), line);
        }
        catch
        {
            // 日志不能因为写不了盘就拖垮主流程
        }
    }
}
