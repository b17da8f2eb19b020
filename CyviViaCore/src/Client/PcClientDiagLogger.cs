/*
 * Appends timestamped, leveled lines to a diagnostic file under the user's local application data
 * folder and reads back its tail for display. One static lock serializes writes, rotation and
 * reads. Every failure is either swallowed or returned as a message, so logging never throws to
 * callers.
 */
using System.IO;
using System.Text;

namespace CyviVia.Core.Client;

/// <summary>
/// PC↔PC 互控客户端诊断日志 — 落盘到
/// `%LocalAppData%\CyviVia\pc_client_diag.log`。
/// - 线程安全（lock）；文件超 2MB 自动轮转到 .old；追加写入，失败静默吞掉（日志绝不能
///   影响业务）。
/// - ReadTailText() 读最近 N 字符。
/// </summary>
public static class PcClientDiagLogger
{
    private static readonly object FileLock = new();
    private const long MaxLogBytes = 2 * 1024 * 1024; // 2MB 轮转

    public static string LogFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CyviVia",
        "pc_client_diag.log");

    public static void Info(string category, string message) => WriteLine("INFO", category, message);
    public static void Warn(string category, string message) => WriteLine("WARN", category, message);
    /// <summary>
    /// The trailing space keeps the level four characters wide, like INFO and WARN.
    /// </summary>
    public static void Error(string category, string message) => WriteLine("ERR ", category, message);

    /// <summary>读日志尾部 maxChars 字符（UTF-8）；文件不存在或读取失败返回备注文字。</summary>
    public static string ReadTailText(int maxChars = 16000)
    {
        lock (FileLock)
        {
            try
            {
                var path = LogFilePath;
                if (!File.Exists(path))
                    return "(暂无 PC 互控诊断日志)";
                var all = File.ReadAllText(path, Encoding.UTF8);
                // The range keeps the last maxChars characters, so for a 20,000-character file
                // with the default 16,000 it returns the text from character 4,000 onward.
                return all.Length <= maxChars ? all : all[^maxChars..];
            }
            catch (Exception ex)
            {
                // Failures come back as text rather than as an exception, so callers can show the
                // result directly.
                return "读取日志失败: " + ex.Message;
            }
        }
    }

    private static void WriteLine(string level, string category, string message)
    {
        lock (FileLock)
        {
            try
            {
                var path = LogFilePath;
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // 简易轮转：超 2MB 把当前文件改名为 .old（覆盖前一个 .old）
                if (File.Exists(path) && new FileInfo(path).Length > MaxLogBytes)
                {
                    var old = path + ".old";
                    try { File.Delete(old); } catch { /* ignore */ }
                    try { File.Move(path, old); } catch { /* ignore */ }
                }

                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] [{category}] {message}{Environment.NewLine}";
                // AppendAllText creates the file if it is missing, which starts a fresh log after
                // rotation.
                File.AppendAllText(path, line, Encoding.UTF8);
            }
            catch
            {
                // 诊断日志绝不能影响业务
            }
        }
    }
}
