/*
 * Plain data record carrying one item's name, id, path, URL and size.
 */
namespace Win_Elite_App.Pages.Cloud
{
    public class iCloudDownload
    {
        public string name { get; set; }
        public string id { get; set; }
        public string path { get; set; }
        public string url { get; set; }
        public long size { get; set; }
    }
}
