/*
 * Appends timestamped, tagged lines to Log.txt in the application's base directory, encoded with
 * Encoding.Unicode. Every write method takes one shared lock, so appends from different threads in
 * this process are serialized, and catches any exception so logging does not throw to the caller.
 * Information and backup-task entries are written unconditionally. Copy-failure, debug-info and
 * error entries appear only after CheckIsDebug has found a DEBUG.elite file and set IsDebugMode.
 */
using System.IO;
using System.Text;

namespace win_elite_csharp
{
    public class AppLog
    {
        static public string LogPath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Log.txt");

        static public StreamWriter LogStream = null;

        /// <summary>
        /// Yields a 23-character stamp: 10 for the date, 1 for the space, and 12 for the time with
        /// milliseconds.
        /// </summary>
        static public string TimeFormat = "yyyy/MM/dd HH:mm:ss.fff";

        static public bool IsDebugMode = false;

        static public object FileLock = new object();

        /// <summary>
        /// Creates an empty file only when none exists; an existing log is never truncated.
        /// </summary>
        static public void CheckLog()
        {
            if (!File.Exists(LogPath))
            {
                using (new StreamWriter(LogPath, false, Encoding.Unicode)) { }
            }
        }

        /// <summary>
        /// This method can only set IsDebugMode to true, never clear it, so removing the marker
        /// file takes effect only after a restart.
        /// </summary>
        static public bool CheckIsDebug()
        {
            if (File.Exists(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "DEBUG.elite")))
            {
                IsDebugMode = true;
                return true;
            }
            return false;
        }

        static public void LogIN(string info)
        {
            lock (FileLock)
            {
                try
                {
                    // Each line is laid out as timestamp, space, tag, two tabs, message and
                    // newline.
                    File.AppendAllText(LogPath, System.DateTime.Now.ToString(TimeFormat) + " " + "[Information]" + "\t\t" + info + System.Environment.NewLine, Encoding.Unicode);
                }
                catch
                {
                   
                }
            }
        }

        static public void LogPN(string planName, string info)
        {
            lock (FileLock)
            {
                try
                {
                    // The plan name follows the tag with no separator, for example
                    // "[BackupTask]Daily" then two tabs.
                    File.AppendAllText(LogPath, System.DateTime.Now.ToString(TimeFormat) + " " + "[BackupTask]" + planName + "\t\t" + info + System.Environment.NewLine, Encoding.Unicode);
                }
                catch { }
            }
        }

        static public void LogCF(string info)
        {
            lock (FileLock)
            {
                try
                {
                    // The debug flag is read inside the lock, so when it is false the method still
                    // waits its turn but writes nothing.
                    if (IsDebugMode)
                    {
                        File.AppendAllText(LogPath, System.DateTime.Now.ToString(TimeFormat) + " " + "[DEBUG_CopyFail]" + "\t\t" + info + System.Environment.NewLine, Encoding.Unicode);
                    }
                }
                catch { }
            }
        }

        static public void LogDebugInfo(string info)
        {
            lock (FileLock)
            {
                try
                {
                    if (IsDebugMode)
                    {
                        File.AppendAllText(LogPath, System.DateTime.Now.ToString(TimeFormat) + " " + "[Debug_Info]" + "\t\t" + info + System.Environment.NewLine, Encoding.Unicode);
                    }
                }
                catch { }
            }
        }

        static public void LogEX(string exception, string info)
        {
            lock (FileLock)
            {
                try
                {
                    if (IsDebugMode)
                    {
                        // The exception text is joined directly after the tag, the same way LogPN
                        // places the plan name.
                        File.AppendAllText(LogPath, System.DateTime.Now.ToString(TimeFormat) + " " + "[DEBUG_Error]" + exception + "\t\t" + info + System.Environment.NewLine, Encoding.Unicode);
                    }
                }
                catch { }
            }
        }
    }
}
