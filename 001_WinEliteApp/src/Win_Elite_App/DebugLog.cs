/*
 * Optional debug trace written to a per-day file in the startup folder. Both methods carry
 * [Conditional("_DEBUG_")], so calls to them are dropped unless the calling code defines _DEBUG_.
 * DebugLog_Create must run before writeLog, because it sets the file name.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Win_Elite_App
{
    class DebugLog
    {
        static string logFileName;
        private static object locker_For_WriteLog = new object();

        /// <summary>
        /// Private so the class is only used through its static methods.
        /// </summary>
        private DebugLog()
        {
        }

        [System.Diagnostics.Conditional("_DEBUG_")]
        public static void DebugLog_Create()
        {
            // Month and day are padded to two digits, so March 5 gives Debug_Log_03_05.txt; the
            // same date in another year reuses that file.
            string fileName = "Debug_Log_" +
                DateTime.Now.Month.ToString("0#") + "_" +
                DateTime.Now.Day.ToString("0#") + ".txt";
            logFileName = System.IO.Path.Combine(Application.StartupPath, fileName);
        }

        [System.Diagnostics.Conditional("_DEBUG_")] //For Debugging purpose.
        public static void writeLog(String msg)
        {

            // The lock serialises appends from different threads, and the writer is opened and
            // closed for each message.
            lock (locker_For_WriteLog)
            {
                StreamWriter sw = File.AppendText(logFileName);

                if (sw == null)
                {
                    MessageDialog.MessageDialogwithOK(Resources.Resources.LInformation, "/Images/ic_log_info.png", Resources.Resources.MSG_PlugStoreJetToRegister);
                    return;
                }
                DateTime time = DateTime.Now;
                // The prefix is yyyy/MM/dd HH:mm:ss followed by "  ---  ", with no milliseconds.
                string newMsg = time.Year.ToString() + "/" + time.Month.ToString("0#")
                        + "/" + time.Day.ToString("0#") + " "
                        + time.Hour.ToString("0#") + ":" + time.Minute.ToString("0#") + ":"
                        + time.Second.ToString("0#") + "  ---  ";
                newMsg += msg;
                newMsg += "\r\n";
                sw.Write(newMsg);
                sw.Close();
            }
        }


    }
}
