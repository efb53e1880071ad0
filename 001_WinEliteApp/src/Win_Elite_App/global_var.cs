/*
 * Every field is a writable static that starts with the value shown: flags are false, strings are
 * empty unless they hold a name or a default, and objects are null or empty. One part of the
 * program sets a field and another reads it later, so the meaning depends on the order of those
 * steps. For example, BackupNow writes bBackupCheckFail in its constructor and reads it when it
 * loads. Some key names repeat, such as "Token" and "Name", but each belongs to a different
 * section, so they do not clash.
 */
using System.Collections.Generic;
using TreeViewFileExplorer.ShellClasses;

namespace Win_Elite_App
{
    /// <summary>
    /// State shared by the pages, windows and dialogs of the program, with the names of the
    /// Setting.ini sections and keys they use.
    /// </summary>
    public static class global_var
    {
        #region Setting.ini names
        public static string DBSection = "Dropbox Token";
        public static string GDSection = "Google Drive Info";
        public static string ODSection = "OneDrive Info";
        public static string iCloudSection = "iCloud Info";
        public static string wordToken = "Token";
        public static string wordKey = "Key";
        public static string wordEmail = "Email";
        public static string wordPhoto = "Photo";
        public static string gdToken = "Token";
        public static string gdRefreshToken = "RefreshToken";
        public static string gdExpires = "Expires";
        public static string iCloudName = "Name";
        public static string IniOTBSection = "OTBPlan";
        public static string IniOTBKey = "Name";
        public static string IniOTBEnable = "Enable";
        public static string IniOTBHelp = "Help";
        public static string IniOTBHelpDone = "HelpDone";
        public static string IniOTBHideHint = "HideHint";
        public static string IniOTBHideOTBHint = "HideOTBHint";
        public static string IniOTBType = "Type";
        #endregion

        #region Program state
        /// <summary>
        /// ToastManager compares this value with WhatEvent.OS_Win10 and OS_Win11; it stays empty
        /// until code sets it.
        /// </summary>
        public static string windowsOS = "";
        public static bool bWin7 = false;
        public static string UserLanguage = "en-US";
        /// <summary>
        /// Ten flags, all starting true.
        /// </summary>
        public static bool[] resx_update = { true, true, true, true, true, true, true, true, true, true };
        public static bool[] SettingCompare_after = new bool[3];
        public static bool isEliteToolBusy = false;
        public static bool needGetDriveListForDiskLockFail = false;
        public static bool NetWorkStatus = false;
        public static bool refreshIsShow = false;
        public static bool SWUpgradeReminderIsShow = false;
        public static string AWSFileFolder = "";
        /// <summary>
        /// WPF path markup for a check-mark stroke; the next field is a closed square from 1,1 to
        /// 17,17.
        /// </summary>
        public static string CheckedIconData = "M 2,9 L 7,14 L 16,3";
        public static string UnCheckMarkIconData = "M 1,1 L 17,1 L 17,17 L 1,17 Z";
        #endregion

        #region Device
        public static List<string[]> DeviceDiskList = new List<string[]>();
        public static int fDevicePage = -1;
        public static bool InsertFromService = false;
        public static Dictionary<string, int> unLockCountDict = new Dictionary<string, int>();
        public static bool bUnlockOrDisable = false;
        public static bool bSecurityBlockOTB = false;
        #endregion

        #region Dialog results
        public static bool bYesNo = false;
        public static bool bOKdeleteTask = false;
        public static string sPWmodifyTask = "";
        public static string sPWencryptTask = "";
        public static string sPWConfirmencryptTask = "";
        public static string sPWdecryptTask = "";
        public static IEnumerable<FileSystemObjectInfo> FileSystemObjectInfos = null;
        #endregion

        #region Backup and one-touch backup
        public static string BackupMode = "";
        public static string sImmediateBackupTaskName = "";
        public static bool b_InitialTask = false;
        /// <summary>
        /// The BackupNow constructor writes this from its space check, and its Loaded handler reads
        /// it to decide whether to start the run.
        /// </summary>
        public static bool bBackupCheckFail = false;
        public static bool bNewRealtimeBackupPass = false;
        public static bool bNewRealtimeBackupPassBackupPage = false;
        public static bool bUseSync = false;
        public static string OTBSolution = "";
        /// <summary>
        /// This is created when the class is first used; as shown, its scans find no bridge and its
        /// checks return false.
        /// </summary>
        public static OTB_Checker OTBDevice_Monitor = new OTB_Checker();
        public static bool bCheckDevice = false;
        public static bool bEnableOTB = false;
        public static bool bOTBDone = false;
        public static bool bOTBEvt = false;
        public static bool bOTBFrom = false;
        public static bool bOTBHelp = false;
        #endregion

        #region Cloud
        public static bool IsBackup = false;
        /// <summary>
        /// Null until code stores a sign-in result.
        /// </summary>
        public static Microsoft.Identity.Client.AuthenticationResult authResult = null;
        #endregion
    }
}
