using System;

namespace Win_Elite_App
{
    /// <summary>
    /// Plain data holder for one listing entry; every property is a direct get/set on its backing
    /// field, with no validation or conversion.
    /// </summary>
    public class DropFileItem
    {
        private bool bIsFolder;
        private string imgUri;
        private string sfileName;
        private string ssize;
        private string spath;
        private DateTime sTime;
        private string sModified;
        private long rawSize;
        private bool bIsSelected;

        public bool IsFolder{ get { return bIsFolder; } set { bIsFolder = value; } }

        public string uri_ImgUri{ get { return imgUri; } set { imgUri = value; } }

        public string sFileName { get { return sfileName; } set { sfileName = value; } }

        /// <summary>
        /// Size is kept as a string.
        /// </summary>
        public string sSize { get { return ssize; } set { ssize = value; } }

        public string path { get { return spath; } set { spath = value; } }

        public DateTime LastModifiedTime { get { return sTime; } set { sTime = value; } }

        /// <summary>
        /// The modified time as shown in the list ("--" for a folder).
        /// </summary>
        public string sModifiedTime { get { return sModified; } set { sModified = value; } }

        /// <summary>
        /// The size in bytes, for totals.
        /// </summary>
        public long RawSize { get { return rawSize; } set { rawSize = value; } }

        public bool IsSelected { get { return bIsSelected; } set { bIsSelected = value; } }
    }
}
