/*
 * Code-behind for a user control whose working parts are a recursive routine that sets one set of
 * file attributes on everything below a folder, and a rescan button. The rescan handler first
 * refreshes a static flag on CheckProduct and then asks a new Device instance to rescan drives.
 * The background-worker completion handler looks at the two version flags only when
 * global_var.NetWorkStatus is true.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Win_Elite_App.Content;
using Win_Elite_App.Resources;
using Win_Elite_App.Utilities;
using Ini;
using IniFile = Ini.IniFile;
using Win_Elite_App.Pages.Device;
using ProgressBar = System.Windows.Controls.ProgressBar;
using System.Net.NetworkInformation;

namespace Win_Elite_App.Pages
{
    /// <summary>
    /// LayoutList.xaml 的互動邏輯
    /// </summary>
    public partial class LayoutList : UserControl
    {
        public delegate void ButtonDelegate();
        private Ini.IniFile set = new Ini.IniFile();
        private bool toolHasNewVersion;
        private bool xmlHasNewVersion;

        public LayoutList()
        {
            InitializeComponent();
        }

        private void FWUpgradeReminderTimer_tick(object sender, EventArgs e)
        {
        }

        private void UpdateToolVersionCheck_DoWork(object sender, DoWorkEventArgs e) { }
        private void UpdateToolVersionCheck_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Update Tool
            if (global_var.NetWorkStatus)
            {
                if (toolHasNewVersion)
                {
                    
                }

                if (xmlHasNewVersion)
                {
                    
                }
            }
        }

        /// <summary>
        /// Walks the tree depth-first: it sets each file in the folder first, then sets each
        /// subfolder and recurses into it. The root folder's own attributes are left as they are. A
        /// missing path or a file path does nothing, and errors from GetFiles or GetDirectories
        /// propagate to the caller.
        /// </summary>
        public void ChangeAuthorities(string destinationPath, FileAttributes fileAttributes)
        {
            if (Directory.Exists(destinationPath))
            {
                DirectoryInfo dir = new DirectoryInfo(destinationPath);
                foreach (FileInfo info in dir.GetFiles())
                {
                    info.Attributes = fileAttributes;
                }
                foreach (DirectoryInfo info in dir.GetDirectories())
                {
                    info.Attributes = fileAttributes;
                    ChangeAuthorities(info.FullName, fileAttributes);
                }
            }
        }

        private void UserControl_LayoutUpdated_1(object sender, EventArgs e)
        {

        }

        private void ReScanDrive_Click(object sender, RoutedEventArgs e)
        {
            Win_Elite_App.Pages.Device.Device device = new Win_Elite_App.Pages.Device.Device();
            // CheckProduct.bTranscendUSB is static, so the result of this check is shared with any
            // other code that reads it, and it is refreshed before the rescan starts.
            CheckProduct.bTranscendUSB = CheckProduct.CheckTranscendUSB();
            device.ReScanDrive();
        }

    }
}
