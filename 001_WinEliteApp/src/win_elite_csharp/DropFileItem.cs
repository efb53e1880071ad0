using System;

namespace win_elite_csharp
{
    /// <summary>
    /// Plain data holder for one listing entry; every property is a direct get/set on its backing
    /// field, with no validation or conversion.
    /// </summary>
    public class DropFileItem
    {
        private bool bIsFolder;
        private Uri imgUri;
        private string sfileName;
        private string ssize;
        private string spath;
        private string sTime;

        public bool IsFolder{ get { return bIsFolder; } set { bIsFolder = value; } }

        public Uri uri_ImgUri{ get { return imgUri; } set { imgUri = value; } }

        public string sFileName { get { return sfileName; } set { sfileName = value; } }

        /// <summary>
        /// Size and time are kept as strings.
        /// </summary>
        public string sSize { get { return ssize; } set { ssize = value; } }

        public string path { get { return spath; } set { spath = value; } }

        public string LastModifiedTime { get { return sTime; } set { sTime = value; } }
    }
}
