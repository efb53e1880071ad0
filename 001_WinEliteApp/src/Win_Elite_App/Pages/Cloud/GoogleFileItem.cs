using System;
using Google.Apis.Drive.v2.Data;

namespace Win_Elite_App.Pages.Cloud
{
    public class GoogleFileItem
    {
        public bool bIsChecked { get; set; }
        public Uri uri_ImgUri { get; set; }
        public string sFileName { get; set; }
        public string sSize { get; set; }
        public string sLastModified { get; set; }
        public File GFile { get; set; }
    }
}
