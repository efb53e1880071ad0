/*
 * String constants for analytics-style event logging, one static class each for a user property
 * key, event names, parameter keys, and the values those parameters take: feature, cloud service,
 * disk action, backup security, schedule and outcome. The classes hold no logic, and callers
 * combine an EventName with EventParameter keys and values from the other classes. Each string is
 * the literal text used, not the member name. Renaming a member leaves the output unchanged, while
 * editing a string changes what is recorded.
 */
using System;

namespace Win_Elite_App
{
    /// <summary>
    /// Property key for a model name, written in lower snake case unlike the event names.
    /// </summary>
    public static class UserProperty 
    {
        public static string ModelName = "model_name";
    }

    /// <summary>
    /// Spelling is not uniform: most result events use an underscore (BackupResult is
    /// "Backup_Result"), but OTPResult is "OTPResult". Copy the existing strings rather than
    /// deriving new ones from member names.
    /// </summary>
    public static class EventName
    {
        public static string CommonAction = "CommonAction";
        public static string BackupSettings = "BackupSettings";
        public static string BackupResult = "Backup_Result";
        public static string RestoreResult = "Restore_Result";
        public static string OTBResult = "OTB_Result";
        public static string EncryptResult = "Encrypt_Result";
        public static string DecryptResult = "Decrypt_Result";
        public static string CloudBackupResult = "CloudBackup_Result";
        public static string DiskLockResult = "DiskLock_Result";
        public static string DeviceName = "DeviceName";
        public static string OTPResult = "OTPResult";
    }

    /// <summary>
    /// Parameter keys, all lower case. Value, Service, Schedule and Result share their names with
    /// the value classes in this file, while Reason has no matching class.
    /// </summary>
    public static class EventParameter
    {
        public static string Value = "value";
        public static string Service = "service";
        public static string Action = "action";
        public static string Schedule = "schedule";
        public static string Security = "security";
        public static string Result = "result";
        public static string Reason = "reason";
    }

    /// <summary>
    /// Feature labels. CloudBackup and DiskLock contain spaces, unlike the underscore forms in
    /// their EventName counterparts.
    /// </summary>
    public static class Value
    {
        public static string Backup = "Backup";
        public static string Restore = "Restore";
        public static string Encrypt = "Encrypt";
        public static string Decrypt = "Decrypt";
        public static string CloudBackup = "Cloud Backup";
        public static string DiskLock = "Disk Lock";
        public static string OTB = "OTB";
    }

    /// <summary>
    /// Cloud service labels. OneDrive is "One Drive" here but "OneDrive" inside the Result strings,
    /// so one cannot be built from the other.
    /// </summary>
    public static class Service
    {
        public static string GoogleDrive = "Google Drive";
        public static string OneDrive = "One Drive";
        public static string iCloud = "iCloud";
        public static string Dropbox = "Dropbox";
    }

    /// <summary>
    /// The Google variants are separate labels, not a Service value combined with Lock or Unlock.
    /// </summary>
    public static class DiskAction
    {
        public static string Lock = "Lock";
        public static string Unlock = "Unlock";
        public static string GoogleLock = "Google Lock";
        public static string GoogleUnlock = "Google Unlock";
    }

    /// <summary>
    /// CompressEncrypt's text is "Compress and Encrypt", not the member name.
    /// </summary>
    public static class BackupSecurity
    {
        public static string None = "None";
        public static string Compress = "Compress";
        public static string CompressEncrypt = "Compress and Encrypt";
        public static string RealTime = "Real-time";
    }

    /// <summary>
    /// Labels for the backup's schedule setting.
    /// </summary>
    public static class Schedule
    {
        /// <summary>
        /// Same text as BackupSecurity.None; the two are distinct fields with equal values.
        /// </summary>
        public static string None = "None";
        public static string Daily = "Daily";
        public static string Weekly = "Weekly";
        public static string Monthly = "Monthly";
    }

    /// <summary>
    /// Outcome labels: plain Complete, Fail and Cancel, plus combined labels that prefix a cloud
    /// service or disk action, and OTP outcomes adding Ignore, Forget PW, Verify and Password. Lock
    /// results have no Cancel variant.
    /// </summary>
    public static class Result
    {
        public static string Complete = "Complete";
        public static string Fail = "Fail";
        public static string Cancel = "Cancel";
        public static string GoogleDriveComplete = "Google Drive Complete";
        public static string GoogleDriveFail = "Google Drive Fail";
        public static string GoogleDriveCancel = "Google Drive Cancel";
        public static string OneDriveComplete = "OneDrive Complete";
        public static string OneDriveFail = "OneDrive Fail";
        public static string OneDriveCancel = "OneDrive Cancel";
        public static string iCloudComplete = "iCloud Complete";
        public static string iCloudFail = "iCloud Fail";
        public static string iCloudCancel = "iCloud Cancel";
        public static string DropboxComplete = "Dropbox Complete";
        public static string DropboxFail = "Dropbox Fail";
        public static string DropboxCancel = "Dropbox Cancel";
        public static string LockComplete = "Lock Complete";
        public static string LockFail = "Lock Fail";
        public static string UnlockComplete = "Unlock Complete";
        public static string UnlockFail = "Unlock Fail";
        public static string GoogleLockComplete = "Google Lock Complete";
        public static string GoogleLockFail = "Google Lock Fail";
        public static string GoogleUnlockComplete = "Google Unlock Complete";
        public static string GoogleUnlockFail = "Google Unlock Fail";
        public static string OTPComplete = "OTP Complete";
        public static string OTPIgnore = "OTP Ignore";
        public static string OTPForgetPW = "OTP Forget PW";
        public static string OTPVerify = "OTP Verify";
        public static string OTPPassword = "OTP Password";
    }
}
