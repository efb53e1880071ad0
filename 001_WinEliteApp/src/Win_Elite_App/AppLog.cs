/*
 * Appends timestamped, tagged lines to text files beside the executable: Log.txt for general and
 * backup-plan entries, ErrorMessage.txt for plan errors, and CrashLog.txt for crash text. Every
 * writer takes the shared FileLock, opens the file, appends in UTF-16 (Encoding.Unicode) and
 * closes it, so no handle stays open between calls. The three debug writers do nothing until
 * CheckIsDebug has found the DEBUG.elite marker file. Write failures are swallowed, except in
 * LogCrash, which reports them to App Center Crashes.
 */
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Win_Elite_App
{
    public class AppLog
    {
        /// <summary>
        /// Resolved against the application base directory, not the working directory.
        /// </summary>
        public static string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Log.txt");
        public static StreamWriter LogStream = null;
        /// <summary>
        /// Used by every writer except LogCrash, which repeats the same pattern as a literal, so
        /// changing this leaves crash log timestamps unchanged.
        /// </summary>
        public static string TimeFormat = "yyyy/MM/dd HH:mm:ss.fff";
        public static bool IsDebugMode = false;
        /// <summary>
        /// One lock covers all three files, so writers to different files also wait on each other.
        /// </summary>
        public static object FileLock = new object();

        public static string ErrorMessagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"ErrorMessage.txt");

        /// <summary>
        /// Creates an empty Log.txt if absent; the appending writers would also create it on their
        /// first write.
        /// </summary>
        public static void CheckLog()
        {
            if (!File.Exists(LogPath)) File.Create(LogPath).Close();
        }

        /// <summary>
        /// This only ever turns debug mode on. If the marker file is missing, the flag keeps its
        /// current value, so deleting the file has no effect until the process restarts.
        /// </summary>
        public static bool CheckIsDebug()
        {
            var debugFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DEBUG.elite");

            if (File.Exists(debugFilePath))
            {
                IsDebugMode = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each line is laid out as timestamp, space, tag, two tabs, text, newline; for example
        /// LogIN("Ready") gives "&lt;time&gt; [Information]\t\tReady".
        /// </summary>
        public static void LogIN(string info)
        {
            lock (FileLock)
            {
                try
                {
                    File.AppendAllText(LogPath, string.Format("{0} {1}{2}{3}", DateTime.Now.ToString(TimeFormat), "[Information]\t\t", info, Environment.NewLine), Encoding.Unicode);
                }
                catch { }
            }
        }

        /// <summary>
        /// The plan name follows "[BackupTask]" with no separator, so "Plan A" becomes
        /// "[BackupTask]Plan A".
        /// </summary>
        public static void LogPN(string planName, string info)
        {
            lock (FileLock)
            {
                try
                {
                    File.AppendAllText(LogPath, string.Format("{0} {1}{2}{3}", DateTime.Now.ToString(TimeFormat), "[BackupTask]" + planName + "\t\t", info, Environment.NewLine), Encoding.Unicode);
                }
                catch { }
            }
        }

        /// <summary>
        /// Same line format as LogPN, but written to ErrorMessage.txt instead of Log.txt.
        /// </summary>
        public static void LogEM(string planName, string info)
        {
            lock (FileLock)
            {
                try
                {
                    File.AppendAllText(ErrorMessagePath, string.Format("{0} {1}{2}{3}", DateTime.Now.ToString(TimeFormat), "[BackupTask]" + planName + "\t\t", info, Environment.NewLine), Encoding.Unicode);
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes only in debug mode, and the flag is checked inside the lock on every call.
        /// </summary>
        public static void LogCF(string info)
        {
            lock (FileLock)
            {
                try
                {
                    if (IsDebugMode)
                        File.AppendAllText(LogPath, string.Format("{0} {1}{2}{3}", DateTime.Now.ToString(TimeFormat), "[DEBUG_CopyFail]\t\t", info, Environment.NewLine), Encoding.Unicode);
                }
                catch { }
            }
        }

        public static void LogDebugInfo(string info)
        {
            lock (FileLock)
            {
                try
                {
                    if (IsDebugMode)
                        File.AppendAllText(LogPath, string.Format("{0} {1}{2}{3}", DateTime.Now.ToString(TimeFormat), "[Debug_Info]\t\t", info, Environment.NewLine), Encoding.Unicode);
                }
                catch { }
            }
        }

        public static void LogEX(string exception, string info)
        {
            lock (FileLock)
            {
                try
                {
                    if (IsDebugMode)
                        File.AppendAllText(LogPath, string.Format("{0} {1}{2}{3}", DateTime.Now.ToString(TimeFormat), "[DEBUG_Error]" + exception + "\t\t", info, Environment.NewLine), Encoding.Unicode);
                }
                catch { }
            }
        }

        public static void LogCrash(string info)
        {

            lock (FileLock)
            {
                try
                {
                    string crashLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CrashLog.txt");

                    /* Truncate logs once file exceeds ~6MB */
                    if (File.Exists(crashLogPath))
                    {
                        FileInfo fileInfo = new FileInfo(crashLogPath);
                        // Above 6,000,000 bytes, the oldest half of the lines is dropped before
                        // appending. With 7 lines, 7 / 2 = 3 are removed and 4 are kept.
                        if (fileInfo.Length > 6000000)
                        {
                            List<string> list = new List<string>(File.ReadAllLines(crashLogPath, Encoding.Unicode));

                            /* Delete first half of rows */
                            list.RemoveRange(0, list.Count() / 2);
                            File.WriteAllLines(crashLogPath, list.ToArray(), Encoding.Unicode);
                        }
                    }

                    // Splits only on CRLF, so each line of a multi-line message gets its own
                    // timestamp, while a lone LF stays inside one entry. A null info throws here
                    // and goes to the catch.
                    List<string> lines = info.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.None).ToList<string>();
                    foreach (string line in lines)
                    {
                        // Opens and closes the file once per line.
                        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CrashLog.txt"), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " " + line + "\r\n", Encoding.Unicode);
                    }
                }
                catch (Exception e)
                {
                    // Unlike the other writers, failures here are sent to App Center rather than
                    // discarded.
                    Crashes.TrackError(e);
                }
            }
        }
    }
}
