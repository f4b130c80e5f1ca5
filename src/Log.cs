/*
 * Each call writes one line: a millisecond timestamp, the area in brackets, the message and, when
 * an exception is given, its type name and message.
 */
namespace Transfero;

/// <summary>Appends timestamped lines to transfero.log beside the library cache. It never throws.</summary>
public static class Log
{
    private static readonly object Sync = new object();
    private static string FilePath => Path.Combine(LibraryCache.Root, "transfero.log");

    public static void Write(string area, string message, Exception? ex = null)
    {
        try
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{area}] {message}"
                          + (ex != null ? $" — {ex.GetType().Name}: {ex.Message}" : "") + Environment.NewLine;
            // The lock keeps callers in this process from appending at the same moment, so their
            // lines stay whole.
            lock (Sync)
            {
                Directory.CreateDirectory(LibraryCache.Root);
                File.AppendAllText(FilePath, line);
            }
        }
        catch { }
    }
}
