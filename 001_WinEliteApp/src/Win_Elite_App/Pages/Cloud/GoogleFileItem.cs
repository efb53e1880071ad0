using System;
using Google.Apis.Drive.v2.Data;

namespace Win_Elite_App.Pages.Cloud
{
    /// <summary>
    /// One row in the Google Drive file list. GFile keeps the Drive API file object that the row's
    /// display strings describe.
    /// </summary>
    public class GoogleFileItem
    {
        public bool bIsChecked { get; set; }
        public Uri uri_ImgUri { get; set; }
        public string sFileName { get; set; }
        public string sSize { get; set; }
        public string sLastModified { get; set; }
        public File GFile { get; set; }
    }

    /// <summary>
    /// One file queued for a Google Drive download, with its folder under the destination.
    /// </summary>
    public class GoogleDownlodItemSet
    {
        public File GFile;
        public string GFilePath;
    }
}
