/*
 * Declares the private enum that names the states of the CloudPg user control, one per login or
 * download view for each cloud provider plus a starting state. Only the enum is declared here,
 * inside the partial class.
 */
using Dropbox.Api;
using Dropbox.Api.Files;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v2;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Download;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using Win_Elite_App;

namespace Win_Elite_App.Pages.Cloud
{
    public partial class CloudPg : UserControl
    {
        /// <summary>
        /// Values take implicit integers 0 to 9 in declaration order, so inserting or reordering
        /// members changes the number behind any value that is cast or stored.
        /// </summary>
        private enum PageState
        {
            /// <summary>
            /// As the zero value, this is what an unassigned PageState field holds.
            /// </summary>
            FirstPage,
            DropBoxPage,
            GoogleDrivePage,
            DropBoxDownloadPage,
            GoogleDriveDownloadPage,
            iCloudDriveLoginPage,
            iCloudDriveDownloadPage,
            iCloudDownloadFail,
            OneDrivePage,
            OneDriveDownloadPage
        }
    }
}
