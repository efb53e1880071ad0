/*
 * Declares four small holder types that each carry a settable file-name string, one of which also
 * carries an ID, together with a static handle to the assembly running this code.
 */
using System.Windows;
using System.Windows.Controls;
using FirstFloor.ModernUI.Presentation;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Drive.v2;
using Google.Apis.Services;
using System.Windows.Media.Animation;
using FirstFloor.ModernUI.Windows.Controls;
using Microsoft.Win32;
using Microsoft.AppCenter.Crashes;
using Microsoft.Graph;
using Microsoft.Win32.TaskScheduler;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Reflection;
using Dropbox.Api;
using Dropbox.Api.Files;
using System.Windows.Threading;
using Win_Elite_App.Common;
using Google.Apis.Oauth2.v2;
using Google.Apis.Oauth2.v2.Data;
using Microsoft.Identity.Client;

namespace Win_Elite_App.Pages.Cloud
{
    /// <summary>
    /// CloudPg.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class CloudPg : UserControl
    {
        /// <summary>
        /// Static, so it is set once when the class is first initialized and shared by every
        /// instance; it holds the assembly that contains this class.
        /// </summary>
        private static Assembly assembly = Assembly.GetExecutingAssembly();

        #region DropboxItem   
        /// <summary>
        /// Plain settable property with no validation, so the name stays null until assigned.
        /// </summary>
        public class DropboxItem
        {
            public string str_FileName { get; set; }
        }
        #endregion
        #region GoogleDriveItem   
        public class GoogleDriveItem
        {
            public string str_FileName { get; set; }
        }
        #endregion
        #region iCloudDriveItem   
        public class iCloudDriveItem
        {
            public string str_FileName { get; set; }
            /// <summary>
            /// The only item type that pairs the file name with a separate identifier string.
            /// </summary>
            public string str_ID { get; set; }
        }
        #endregion
        #region OneDriveItem   
        public class OneDriveItem
        {
            public string str_FileName { get; set; }
        }
        #endregion
    }
}
