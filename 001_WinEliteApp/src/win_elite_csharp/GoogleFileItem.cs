/*
 * Holds one Google Drive v2 file for a checkable list, with its icon URI and its name, size and
 * modified-time text.
 */
using Google.Apis.Drive.v2.Data;
using System;

namespace win_elite_csharp
{
    public class GoogleFileItem
    {
        public bool bIsChecked { get; set; }
        public Uri uri_ImgUri { get; set; }
        public string sFileName { get; set; }
        public string sSize { get; set; }
        public string sLastModified { get; set; }
        public Google.Apis.Drive.v2.Data.File GFile { get; set; }
    }
}
