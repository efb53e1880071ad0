namespace Win_Elite_App.Pages.Restore
{
    /// <summary>
    /// One backup copy in the restore list; str_FileName is the backup time naming its ini in
    /// .EliteMeta\Data\&lt;ID&gt;.
    /// </summary>
    public class RestoreItem
    {
        public string str_FileName { get; set; }
    }
}
