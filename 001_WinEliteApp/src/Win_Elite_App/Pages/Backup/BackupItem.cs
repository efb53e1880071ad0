/*
 * Carries a single settable file-name string and has no other state or behavior.
 */
namespace Win_Elite_App.Pages.Backup
{
    public class BackupItem
    {
        /// <summary>
        /// Starts as null until assigned, and accepts any value without validation.
        /// </summary>
        public string str_FileName { get; set; }
    }
}
