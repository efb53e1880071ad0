/*
 * Holds the fixed text labels for an action log in two static classes: Category names the broad
 * group of a record, and WhatEvent names the specific action, option, screen or state within it.
 * Neither class has methods, only public static string fields holding readable English text. The
 * fields are not const or readonly, so they are read at run time and any code may reassign one,
 * which changes the text every later reader sees.
 */
using System;

namespace Win_Elite_App
{
    /// <summary>
    /// Top-level group labels; each value is spaced display text rather than the field name.
    /// </summary>
    public static class Category
    {
        public static string CommonAction = "Common Action";

        public static string OTBAction = "OTB Action";

        public static string TaskSecurity = "Task Security";

        public static string TaskSchedule = "Task Schedule";

        public static string View = "View";

        /// <summary>
        /// These last three describe the machine and program rather than a user action; the
        /// matching OS version texts live in WhatEvent.
        /// </summary>
        public static string OSVersion = "User OS Version";

        public static string ExeVersion = "Exe Version";

        public static string DeviceName = "Device Name";
    }

    /// <summary>
    /// Event labels, grouped loosely by name prefix: Func_ for operations, View for screens, OS_
    /// for system versions, and bare names for options.
    /// </summary>
    public static class WhatEvent
    {
        /// <summary>
        /// Backup, restore, encrypt, decrypt and sync each have a single label with no outcome
        /// variants.
        /// </summary>
        public static string Func_Backup = "Do Backup";

        public static string Func_BackupQuick = "Do Backup Quick";

        public static string Func_Restore = "Do Restore";

        public static string Func_Encrypt = "Do Encrypt";

        public static string Func_Decrypt = "Do Decrypt";

        public static string Func_Sync = "Do Sync";

        /// <summary>
        /// Each cloud service gets start, signed-in, complete, fail and cancel labels; the SignedIn
        /// texts drop the leading "Do".
        /// </summary>
        public static string Func_Dropbox = "Do Dropbox";

        public static string Func_Dropbox_SignedIn = "Dropbox SignedIn";

        public static string Func_Dropbox_Complete = "Do Dropbox Complete";

        public static string Func_Dropbox_Fail = "Do Dropbox Fail";

        public static string Func_Dropbox_Cancel = "Do Dropbox Cancel";

        public static string Func_GoogleDrive = "Do GoogleDrive";

        public static string Func_GoogleDrive_SignedIn = "GoogleDrive SignedIn";

        public static string Func_GoogleDrive_Complete = "Do GoogleDrive Complete";

        public static string Func_GoogleDrive_Fail = "Do GoogleDrive Fail";

        public static string Func_GoogleDrive_Cancel = "Do GoogleDrive Cancel";

        /// <summary>
        /// Disk locking has three trios of fail, start and finish labels, one each for lock, unlock
        /// and disable-password.
        /// </summary>
        public static string Func_DiskLock_Fail = "Do DiskLock Fail";

        public static string Func_DiskUnLock_Fail = "Do DiskUnLock Fail";

        public static string Func_DiskDisablePW_Fail = "Do DiskDisablePW Fail";

        public static string Func_DiskLock = "Do DiskLock";

        public static string Func_DiskUnLock = "Do DiskUnLock";

        public static string Func_DiskDisablePW = "Do DiskDisablePW";

        public static string Func_DiskLock_Finish = "DiskLock Finish";

        public static string Func_DiskUnLock_Finish = "DiskUnLock Finish";

        public static string Func_DiskDisablePW_Finish = "DiskDisablePW Finish";

        public static string SelectDrive = "Select Drive";

        public static string OTBTriggered = "OTB Triggered";

        public static string OTBbackupFail = "OTB backup Fail";

        public static string OTBbackupComplete = "OTB backup Complete";

        /// <summary>
        /// The None entries are separate values, so an option left unset still has its own text.
        /// </summary>
        public static string SecurityNone = "Security None";

        public static string CompressOnly = "Compress Only";

        public static string CompressEncrypt = "Compress and Encrypt";

        public static string ScheduleNone = "Schedule None";

        public static string Daily = "Daily";

        public static string Weekly = "Weekly";

        public static string Monthly = "Monthly";

        public static string ViewBackup = "View Backup";

        public static string ViewRestore = "View Restore";

        public static string ViewEncrypt = "View Encrypt";

        public static string ViewDecrypt = "View Decrypt";

        public static string ViewSync = "View Sync";

        public static string ViewCloud = "View Cloud";

        public static string ViewSecurity = "View Security";

        public static string Func_iCloud = "Do iCloud";

        public static string Func_iCloud_Fail = "Do iCloud Fail";

        public static string Func_iCloud_Complete = "Do iCloud Complete";

        public static string Func_iCloud_SignedIn = "iCloud SignedIn";

        public static string Func_iCloud_Cancel = "Do iCloud Cancel";

        /// <summary>
        /// Windows 8.1 has its own label apart from Windows 8.
        /// </summary>
        public static string OS_Win7 = "Windows 7";

        public static string OS_Win8 = "Windows 8";

        public static string OS_Win81 = "Windows 8.1";

        public static string OS_Win10 = "Windows 10";

        public static string OS_Win11 = "Windows 11";

        /// <summary>
        /// Google sign-in and unbind have finish and fail labels but no cancel label.
        /// </summary>
        public static string Func_GoogleSignIn_Finish = "Google SignIn Finish";

        public static string Func_GoogleSignIn_Fail = "Google SignIn Fail";

        public static string Func_GoogleDiskLock = "Do Google DiskLock";

        public static string Func_GoogleDiskUnLock = "Do Google DiskUnlock";

        public static string Func_GoogleUnbind = "Do GoogleUnbind";

        public static string Func_GoogleUnbind_Finish = "GoogleUnbind Finish";

        public static string Func_GoogleUnbind_Fail = "GoogleUnbind Fail";

        /// <summary>
        /// OneDrive repeats the same five-label pattern used for the other cloud services.
        /// </summary>
        public static string Func_OneDrive = "Do OneDrive";

        public static string Func_OneDrive_Fail = "Do OneDrive Fail";

        public static string Func_OneDrive_Complete = "Do OneDrive Complete";

        public static string Func_OneDrive_SignedIn = "OneDrive SignedIn";

        public static string Func_OneDrive_Cancel = "Do OneDrive Cancel";
    }

}
