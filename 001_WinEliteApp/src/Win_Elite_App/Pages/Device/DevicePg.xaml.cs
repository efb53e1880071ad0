/*
 * Lists the attached disks that GetDiskInfo recognises, one tab each, and shows the selected
 * disk's picture, product text, volume label, letter and space use. LoadDriveList queries WMI
 * Win32_DiskDrive on a BackgroundWorker and asks GetDiskInfo for each disk's model and lock state
 * through ATA, NVMe or native bridge calls. It stores the results as string arrays in
 * global_var.DeviceDiskList. On completion InitAfterLoadDrive or UpdateDriveTabUI rebuild the
 * tabs, and ResolveDeviceDiskList fills the detail panel for the selected one. Two WMI watchers,
 * started on load and stopped on unload, rerun the scan when a disk is added or removed. Every
 * scan entry point sets global_var.isEliteToolBusy, and the scan's completion clears it, so
 * requests that arrive during a scan are dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ATALibrary;
using ByteSizeLib;
using Common;
using NVME;
using Win_Elite_App.Common;
using Win_Elite_App.Content;
using Win_Elite_App.Resources;
using Win_Elite_App.Utilities;

namespace Win_Elite_App.Pages.Device 
{
    /// <summary>
    /// Interaction logic for DevicePg.xaml
    /// </summary>
    public partial class Device : UserControl 
    {
        /// <summary>
        /// Two imports of the same native entry point, from 32-bit and 64-bit builds of the bridge
        /// DLL. GetDiskInfo picks one by IntPtr.Size, so only the DLL that matches the running
        /// process is called. GetDiskInfo treats a return of 0 as success.
        /// </summary>
        [DllImport("rtk_uthsb_dllx86.dll", EntryPoint = "bridge_get_disk_status", CallingConvention = CallingConvention.Cdecl)]
        static extern int RTK_GetInterface_32(IntPtr handle, ref bridge_disk_status disk_status);

        [DllImport("rtk_uthsb_dllx64.dll", EntryPoint = "bridge_get_disk_status", CallingConvention = CallingConvention.Cdecl)]
        static extern int RTK_GetInterface_64(IntPtr handle, ref bridge_disk_status disk_status);
        /// <summary>
        /// Passed by ref to the native call, so its four 32-bit fields must keep this order and
        /// size to match the native layout. GetDiskInfo reads only disk_type.
        /// </summary>
        public struct bridge_disk_status
        {
            public UInt32 disk_type;
            public UInt32 disk_state;
            public UInt32 port_type;
            public UInt32 reserved01;
        }
        /// <summary>
        /// Slot indexes into each seven-element array in DeviceDiskList. Other code also indexes
        /// the entries directly: [0] device path, [1] model name, [2] letter text, [3] WMI model.
        /// </summary>
        private enum DeviceState : int
        {
            PhysicalDrive = 0,
            ModelName = 1,
            Letter = 2,
            WMIModel = 3,
            PIDVIDPath = 4,
            SerialNumber = 6,
        }
        /// <summary>
        /// Set by GetDiskInfo and reset by the scan loop before each disk. When it is true, that
        /// disk's letter text becomes "(Locked)".
        /// </summary>
        bool isLock = false;
        /// <summary>
        /// Written by GetDiskInfo from the same status byte as isLock, using bit value 2 instead of
        /// 4.
        /// </summary>
        bool isLockSet = false;
        ATAapi api = new ATAapi();
        List<string[]> DiskList = new List<string[]>();
        int selectedDiskIndex = 0;
        List<TabItem> _tabItems;
        TabItem _tabAdd;
        /// <summary>
        /// Held by both WMI event handlers, so an insert event and a remove event that arrive
        /// together cannot both pass the busy check.
        /// </summary>
        private object scanusbdevice_locker1 = new object();
        /// <summary>
        /// Upper bound on each Regex.Split that cuts MTS or MTE model names.
        /// </summary>
        private TimeSpan regexTimeout = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Identify buffers that are reused for every disk in a scan. getDriveID_NS_SmartTable
        /// fills NVMedriveInfo, and GetDiskInfo reads bytes 24 to 63 of it as the model.
        /// </summary>
        byte[] NVMedriveInfo = new byte[4096];
        byte[] NVMeNSInfo = new byte[4096];
        byte[] NVMeSMARTInfo = new byte[512];
        /// <summary>
        /// Position in global_var.DeviceDiskList of the disk on the selected tab, taken from that
        /// tab's Tag. DestinationFolderImage_Click hands it to the lock page.
        /// </summary>
        int idiskindex;
        /// <summary>
        /// Number of tabs actually shown, which can be fewer than the DeviceDiskList entries.
        /// UpdateDriveTabUI uses it to find the old tabs named tab0 to tab(n-1).
        /// </summary>
        int tabcount;
        /// <summary>
        /// Created in the constructor, started in TabDynamic_Loaded and stopped in
        /// TabDynamic_Unloaded.
        /// </summary>
        public ManagementEventWatcher scanm_DiskInsert;
        public ManagementEventWatcher scanm_DiskRemove;
        /// <summary>
        /// When the product flag is already set, the tab grid is shown and the first scan runs with
        /// init true, so InitAfterLoadDrive builds the tabs. Otherwise the insert prompt is shown
        /// and the function list stays disabled until UpdateDriveTabUI finds a disk. Any exception
        /// from this setup is swallowed, so the watchers below are still created.
        /// </summary>
        public Device()
        {
            try
            {
                InitializeComponent();
                AppLog.LogCrash("===============================================================================" + "\r\n" + "[DevicePg]");
                if (CheckProduct.bTranscendUSB)
                {
                    DeviceTabGrid.Visibility = Visibility.Visible;
                    DeviceInsertGrid.Visibility = Visibility.Hidden;
                    fwInfo.Visibility = Visibility.Visible;
                    LoadDriveList(true);
                }
                else
                {
                    DeviceTabGrid.Visibility = Visibility.Hidden;
                    DeviceInsertGrid.Visibility = Visibility.Visible;
                    LoremIpsumList fnClass = LoremIpsumList.Current;
                    fnClass.enableFunctionList(false);
                }
                
            }
            catch (Exception)
            {
            }

            // WMI polls every 2 seconds for new Win32_DiskDrive instances, so an insert can be
            // noticed up to about 2 seconds late. The handler runs on a WMI thread, not on the UI
            // thread.
            WqlEventQuery queryDiskInsert = new WqlEventQuery();
            queryDiskInsert.EventClassName = "__InstanceCreationEvent";
            queryDiskInsert.WithinInterval = new TimeSpan(0, 0, 2);
            queryDiskInsert.Condition = @"TargetInstance ISA 'Win32_DiskDrive'";
            scanm_DiskInsert = new ManagementEventWatcher(queryDiskInsert);
            scanm_DiskInsert.EventArrived += new EventArrivedEventHandler(USBInsertHandle);

            // Same query for deleted instances, so a removal triggers the same rescan path.
            WqlEventQuery queryDiskRemove = new WqlEventQuery();
            queryDiskRemove.EventClassName = "__InstanceDeletionEvent";
            queryDiskRemove.WithinInterval = new TimeSpan(0, 0, 2);
            queryDiskRemove.Condition = @"TargetInstance ISA 'Win32_DiskDrive'";
            scanm_DiskRemove = new ManagementEventWatcher(queryDiskRemove);
            scanm_DiskRemove.EventArrived += new EventArrivedEventHandler(USBRemoveHandle);
        }

        /// <summary>
        /// Runs on a WMI worker thread. It sets the busy flag itself and calls ReScanDrive, which
        /// relies on LoadDriveList's completion to clear the flag. The solution string is then
        /// matched exactly against three values to pick one OTB monitor scan; any other value runs
        /// no OTB scan.
        /// </summary>
        public void USBInsertHandle(object sender, EventArrivedEventArgs e)
        {
            lock (scanusbdevice_locker1)
            {
                // Drops the event when a scan is already running. isEliteToolBusy is cleared when
                // the scan that LoadDriveList starts has finished, so it covers the whole scan.
                if (global_var.isEliteToolBusy ==false)
                {
                    global_var.isEliteToolBusy = true;
                    // The product check runs only while the flag is false. Once it is true, it is
                    // not rechecked here.
                    if (!CheckProduct.bTranscendUSB)
                    {
                        CheckProduct.bTranscendUSB = CheckProduct.CheckTranscendUSB();
                    }
                    AppLog.LogCrash("\r\n" + "Insert Event" + "----------");
                    // Returns quickly because the disk query runs on a BackgroundWorker, so the
                    // OTB scan below runs alongside it.
                    ReScanDrive();
                    if (global_var.OTBSolution == "SMI")
                    {
                        global_var.OTBDevice_Monitor.ScanSMIOTB();
                    }
                    else if (global_var.OTBSolution == "ASMEDIA")
                    {
                        global_var.OTBDevice_Monitor.ScanUSB();
                    }
                    else if (global_var.OTBSolution == "JM")
                    {
                        global_var.OTBDevice_Monitor.GetJMOTB();
                    }
                }
            }

        }

        /// <summary>
        /// Same as USBInsertHandle, except that the product flag is not rechecked, so it stays set
        /// after a removal.
        /// </summary>
        public void USBRemoveHandle(object sender, EventArrivedEventArgs e)
        {
            lock (scanusbdevice_locker1)
            {
                if (global_var.isEliteToolBusy == false)
                {
                    global_var.isEliteToolBusy = true;
                    AppLog.LogCrash("\r\n" + "Remove Event" + "----------");
                    ReScanDrive();
                    if (global_var.OTBSolution == "SMI")
                    {
                        global_var.OTBDevice_Monitor.ScanSMIOTB();
                    }
                    else if (global_var.OTBSolution == "ASMEDIA")
                    {
                        global_var.OTBDevice_Monitor.ScanUSB();
                    }
                    else if (global_var.OTBSolution == "JM")
                    {
                        global_var.OTBDevice_Monitor.GetJMOTB();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a generic tab named tab{n} with a TextBox body and inserts it before the last
        /// entry of _tabItems, so that entry stays last.
        /// </summary>
        private TabItem AddTabItem()
        {
            int count = _tabItems.Count;
            TabItem tabAdd = new TabItem();
            tabAdd.Header = string.Format("Tab {0}", count);
            tabAdd.Name = string.Format("tab{0}", count);
            tabAdd.HeaderTemplate = tabDynamic.FindResource("TabHeader") as DataTemplate;
            tabAdd.MouseDoubleClick += new MouseButtonEventHandler(tab_MouseDoubleClick);
            TextBox tb = new TextBox();
            tb.Name = "txt";
            tabAdd.Content = tb;
            _tabItems.Insert(count - 1, tabAdd);
            return tabAdd;
        }

        public void RefreshTabs()
        {
        }

        private void tabAdd_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

        }

        private void tab_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

        }

        public class DiskDrive
        {
            public string str_Drive { get; set; }
        }


        /// <summary>
        /// Switches the tray icon text to the service-lock message. Before Windows 10 the balloon
        /// shows for 10 seconds, and a thread-pool continuation restores the running message after
        /// the same delay. On Windows 10 a toast is shown and the tray text stays as set here.
        /// </summary>
        void showNotification()
        {
            MainWindow.ni.BalloonTipText = Win_Elite_App.Resources.Resources.MSG_InsertServiceLock;

            // Use Toast notification for Win 10. Use traditional way for Win 7/8
            if (!ToastManager.IsWindows10())
            {
                MainWindow.ni.ShowBalloonTip(10000);
                Task.Delay(10000).ContinueWith(_ =>
                {
                    MainWindow.ni.BalloonTipText = Win_Elite_App.Resources.Resources.MSG_EliteRunning;
                });
            }
            else
            {
                ToastManager.InteractiveToastForInsertDevice(MainWindow.myAppID);
            }
        }
        /// <summary>
        /// Fills the detail panel for the selected tab. The disk entry is read by the tab's Tag
        /// index, and the label and space come from WMI through DiskLabelName and DiskSpace. The
        /// picture and product text are chosen by testing the lowercased WMI model ([3]) in a fixed
        /// order, then the model name ([1]). Any exception, including a Tag past the end of the
        /// list, is swallowed and leaves the panel partly updated.
        /// </summary>
        private void ResolveDeviceDiskList()
        {
            try
            {
                byte[] bytetest = new byte[512];
                byte[] NVHedriveInfo = new byte[512];
                double diskProgress = 0.0;
                ulong MAX_LBA = 0;
                string diskFreeSpace = "";
                string diskUsedSpace = "";
                string diskTotalSpace = "";
                
                // SelectedItem is null when there are no tabs, for example after a scan that found
                // nothing.
                if (!(tabDynamic.SelectedItem is TabItem))
                {
                    return;
                }
                // Each tab carries the index of its disk in DeviceDiskList, since "dp" disks have
                // no tab.
                idiskindex = (int)((TabItem)tabDynamic.SelectedItem).Tag;
                // The label lookup gets the model name plus the letter text, e.g. "MODEL (E:)",
                // and matches WMI captions inside the parenthesised part.
                TBDiskLabel.Text = DiskLabelName(global_var.DeviceDiskList[idiskindex][1] + global_var.DeviceDiskList[idiskindex][2]);
                TBDiskLetter.Text = global_var.DeviceDiskList[idiskindex][2];
                // Only a mounted entry has a letter such as "E:". "(Locked)", " ()" and an empty
                // letter hide the folder button.
                if (!TBDiskLetter.Text.Contains(":"))
                {
                    DestinationFolderImage.Visibility = Visibility.Hidden;
                }
                else
                {
                    DestinationFolderImage.Visibility = Visibility.Visible;
                }

                // Get disk size, and compute usage
                diskProgress = DiskSpace(global_var.DeviceDiskList[idiskindex][1] + global_var.DeviceDiskList[idiskindex][2], global_var.DeviceDiskList[idiskindex][0] , ref diskFreeSpace, ref diskUsedSpace, ref diskTotalSpace, MAX_LBA);
                ByteSize ByteSizeDiskFreeSpace, ByteSizeDiskTotalSpace;
                // TryParse turns the unit strings from DiskSpace back into sizes, so both values
                // print with the "#.#" format. A failed parse leaves the default value.
                ByteSize.TryParse(diskFreeSpace, out ByteSizeDiskFreeSpace);
                ByteSize.TryParse(diskTotalSpace, out ByteSizeDiskTotalSpace);
                TBDiskCapacity.Text = ByteSizeDiskFreeSpace.ToString("#.#")+" / "+ByteSizeDiskTotalSpace.ToString("#.#");
                // DiskSpace divides by the device size, so a zero size or an odd WMI value can
                // give a result outside 0 to 100; such results show as 0%. A value in range is
                // truncated, so 37.8 shows as "37%".
                if ((int)diskProgress < 0 || (int)diskProgress > 100)
                {
                    diskProgress = 0.0;
                }
                TBProgress.Text = ((int)diskProgress).ToString() + "%";
                ProgressBarExtensions.SetPercent(Diskprogress, (int)diskProgress, true);

                string[] selectedDisk = global_var.DeviceDiskList[idiskindex];
                string selectedModel = selectedDisk[3].ToLower();
                // First model family. A locked entry gets the locked picture. A model name
                // containing "esd270" gets its own picture and product text and returns early. Any
                // other entry gets the plain picture.
                if (selectedModel.Contains("storejet transcend"))
                {
                    if (TBDiskLetter.Text.Contains("Lock"))
                    {
                        DestinationFolderImage.Style = this.FindResource("DiskDestinationLockStyle") as Style;
                        DevicePgDevice.Visibility = Visibility.Visible;
                        DevicePgDeviceESD.Visibility = Visibility.Hidden;
                        DevicePgDevice.Source = new BitmapImage(new System.Uri("/Images/device_png/img_device_SJ_SSD_locked.png", UriKind.Relative));
                        DeviceLock.Visibility = Visibility.Hidden;
                        DeviceLockESD.Visibility = Visibility.Hidden;
                        // InsertFromService is consumed here, so the notification shows once per
                        // service-side insert and not on every tab change.
                        if (global_var.InsertFromService)
                        {
                            global_var.InsertFromService = false;
                            TBDiskProductName.Content = "  StoreJet\nTranscend";
                            showNotification();
                        }
                    }
                    else if (selectedDisk[1].ToLower().Contains("esd270"))
                    {
                        DevicePgDevice.Visibility = Visibility.Hidden;
                        DevicePgDeviceESD.Visibility = Visibility.Visible;
                        DestinationFolderImage.Style = this.FindResource("DiskDestinationStyle") as Style;
                        DeviceLock.Visibility = Visibility.Hidden;
                        DeviceLockESD.Visibility = Visibility.Hidden;
                        DevicePgDeviceESD.Source = new BitmapImage(new System.Uri("/Images/device_png/img_Elite_ESD270C.png", UriKind.Relative));
                        TBDiskProductName.Content = selectedDisk[1];
                        return;
                    }
                    else
                    {
                        DestinationFolderImage.Style = this.FindResource("DiskDestinationStyle") as Style;
                        DevicePgDevice.Source = new BitmapImage(new System.Uri("/Images/device_png/img_device_SJ_SSD.png", UriKind.Relative));
                        DevicePgDevice.Visibility = Visibility.Visible;
                        DevicePgDeviceESD.Visibility = Visibility.Hidden;
                        DeviceLock.Visibility = Visibility.Hidden;
                        DeviceLockESD.Visibility = Visibility.Hidden;
                    }
                    TBDiskProductName.Content = "  StoreJet\nTranscend";
                }
                else if (selectedModel.Contains("jetflash") || selectedModel.Contains("smi"))
                {
                    DestinationFolderImage.Style = this.FindResource("DiskDestinationStyle") as Style;
                    DevicePgDevice.Source = new BitmapImage(new System.Uri("/Images/device_png/img_device_JF.png", UriKind.Relative));
                    DevicePgDevice.Visibility = Visibility.Visible;
                    DevicePgDeviceESD.Visibility = Visibility.Hidden;
                    TBDiskProductName.Content = "  JetFlash";
                    DeviceLock.Visibility = Visibility.Hidden;
                    DeviceLockESD.Visibility = Visibility.Hidden;
                }
                else if (selectedModel.Contains("jetdrive") || selectedModel.Contains("jdg"))
                {
                    DestinationFolderImage.Style = this.FindResource("DiskDestinationStyle") as Style;
                    DevicePgDevice.Source = new BitmapImage(new System.Uri("/Images/device_png/img_device_JF.png", UriKind.Relative));
                    DevicePgDevice.Visibility = Visibility.Visible;
                    DevicePgDeviceESD.Visibility = Visibility.Hidden;
                    TBDiskProductName.Content = "  JetDrive";
                    DeviceLock.Visibility = Visibility.Hidden;
                    DeviceLockESD.Visibility = Visibility.Hidden;
                }
                else
                {
                    // Remaining models: a locked entry gets the lock style and the badge over the
                    // second picture, and the service notification is shown once as above.
                    if (TBDiskLetter.Text.Contains("Lock"))
                    {
                        DestinationFolderImage.Style = this.FindResource("DiskDestinationLockStyle") as Style;
                        DeviceLock.Visibility = Visibility.Hidden;
                        DeviceLockESD.Visibility = Visibility.Visible;
                        if (global_var.InsertFromService)
                        {
                            global_var.InsertFromService = false;
                            TBDiskProductName.Content = "  StoreJet";
                            showNotification();
                        }
                    }
                    else
                    {
                        DestinationFolderImage.Style = this.FindResource("DiskDestinationStyle") as Style;
                        DeviceLock.Visibility = Visibility.Hidden;
                        DeviceLockESD.Visibility = Visibility.Hidden;
                    }

                    // From here the model name ([1]), not the WMI model, picks the picture and the
                    // product text.
                    string esdModelName = selectedDisk[1].ToLower();

                    DevicePgDevice.Visibility = Visibility.Hidden;
                    DevicePgDeviceESD.Visibility = Visibility.Visible;

                    // Models with their own picture, checked in this order
                    string[] esdImageModels = { "esd260c", "esd265c", "esd270c", "esd300c", "esd300p", "esd300s", "esd310c", "esd310p", "esd310s", "esd320a", "esd330c", "esd360c", "esd370c", "esd380c", "esd410c", "esd420c", "esd420g" };
                    // The first list entry contained in the name wins; a name containing "esd380c"
                    // loads img_Elite_ESD380C.png. With no match, the generic device picture is
                    // shown instead of the second picture.
                    string matchedModel = esdImageModels.FirstOrDefault(model => esdModelName.Contains(model));
                    if (matchedModel != null)
                    {
                        DevicePgDeviceESD.Source = new BitmapImage(new System.Uri("/Images/device_png/img_Elite_" + matchedModel.ToUpperInvariant() + ".png", UriKind.Relative));
                    }
                    else
                    {
                        DevicePgDevice.Visibility = Visibility.Visible;
                        DevicePgDeviceESD.Visibility = Visibility.Hidden;
                    }

                    // The product text starts as the fixed family name. Names with "esd" are shown
                    // in full, names with "mts" or "mte" are cut after the keyword, and a
                    // "ts-cm10g" WMI model shows the full name.
                    TBDiskProductName.Content = "  StoreJet";
                    if (esdModelName.Contains("esd"))
                    {
                        TBDiskProductName.Content = selectedDisk[1];
                    }
                    else if (esdModelName.Contains("mts"))
                    {
                        // Keeps the text after the first "MTS" in any case: "X1MTS22" splits into
                        // "X1" and "22", which gives " MTS22".
                        TBDiskProductName.Content = " MTS" + Regex.Split(selectedDisk[1], "MTS", RegexOptions.IgnoreCase, regexTimeout)[1];
                    }
                    else if (esdModelName.Contains("mte"))
                    {
                        TBDiskProductName.Content = " MTE" + Regex.Split(selectedDisk[1], "MTE", RegexOptions.IgnoreCase, regexTimeout)[1];
                    }
                    else if (selectedModel.Contains("ts-cm10g"))
                    {
                        TBDiskProductName.Content = selectedDisk[1];
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Runs on every selection change, including the SelectedIndex = 0 that is set after the
        /// tabs are rebuilt.
        /// </summary>
        private void tabDynamic_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ResolveDeviceDiskList();
        }

        /// <summary>
        /// Removes the tab named by the button's CommandParameter after a Yes answer, and refuses
        /// when fewer than three tabs remain. DataContext is cleared and reset around the removal
        /// so the binding rereads the plain List, which raises no change events. If the removed tab
        /// was selected, the first tab becomes selected.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            var tabName = (sender as Button).CommandParameter.ToString();
            var item = tabDynamic.Items.Cast<TabItem>().Where(i => i.Name.Equals(tabName)).SingleOrDefault();
            if (item != null)
            {
                if (_tabItems.Count < 3)
                {
                    System.Windows.MessageBox.Show("Cannot remove last tab.");
                    return;
                }
                if (System.Windows.MessageBox.Show(string.Format("Are you sure you want to remove the tab '{0}'?", item.Header.ToString()), "Remove Tab", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    TabItem selected = tabDynamic.SelectedItem as TabItem;
                    tabDynamic.DataContext = null;
                    _tabItems.Remove(item);
                    tabDynamic.DataContext = _tabItems;
                    if (selected == null || selected.Equals(item))
                    {
                        selected = _tabItems[0];
                    }
                    tabDynamic.SelectedItem = selected;
                }
            }
        }
        /// <summary>
        /// Device size comes from the Win32_DiskDrive row whose DeviceID equals phyDrv, ignoring
        /// case. Used space is the sum of Size minus FreeSpace over every Win32_LogicalDisk whose
        /// caption, e.g. "E:", appears in the text from the first "(" on. The return value is used
        /// * 100 / device size, so 250 GB used of 1000 GB gives 25.0.
        /// </summary>
        public double DiskSpace(string SelectDisk, string phyDrv, ref string diskFreeSpace, ref string diskUsedSpace, ref string diskTotalSpace, ulong MAX_LBA)
        {
            string driveLettersText = string.Empty;
            Int64 llDeviceSize = 0;
            Int64 llTotal = 0;

            // A "RAID" entry takes its size from MAX_LBA as 512-byte sectors: MAX_LBA / 2 / 1024 /
            // 1024 GB, so 2,097,152 sectors show " 1.0 GB".
            if (phyDrv == "RAID")
            {
                diskFreeSpace = " 0 GB";
                diskUsedSpace = " 0 GB";
                diskTotalSpace = " " + (MAX_LBA / 1024.0 / 1024.0 / 2.0).ToString("F1") + " GB";
                return 0;
            }

            ManagementObjectSearcher diskDrive = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_DiskDrive");
            foreach (ManagementObject drive in diskDrive.Get())
            {
                // There is no break, so if several rows match, the last one sets the size. A
                // missing or empty Size gives 0.
                if (drive["DeviceID"] != null && drive["DeviceID"].ToString().ToUpper() == phyDrv.ToUpper())
                {
                    if (drive["Size"] != null && drive["Size"].ToString() != "")
                    {
                        llDeviceSize = Convert.ToInt64(drive["Size"].ToString());
                    }
                    else
                    {
                        llDeviceSize = 0;
                    }
                }
            }

            if (SelectDisk != null)
            {
                // "(" must not be the first character. "(Locked)" on its own skips the volume sum,
                // and "MODEL(Locked)" matches no caption. In both cases the result is 0 and free
                // space equals the total.
                if (SelectDisk.IndexOf("(") > 0)
                {
                    driveLettersText = SelectDisk.Substring(SelectDisk.IndexOf("("), SelectDisk.Length - SelectDisk.IndexOf("("));
                    ManagementObjectSearcher diskQuery = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_LogicalDisk");
                    foreach (ManagementObject drive in diskQuery.Get())
                    {
                        string driveCaption = drive["Caption"].ToString();
                        if (driveLettersText.Contains(driveCaption))
                        {
                            if (drive["Size"] != null && drive["FreeSpace"] != null)
                            {
                                llTotal += Convert.ToInt64(drive["Size"].ToString()) - Convert.ToInt64(drive["FreeSpace"].ToString());
                            }
                        }
                    }
                    diskFreeSpace = " " + CheckProduct.transferUnit(llDeviceSize - llTotal);
                    diskUsedSpace = " " + CheckProduct.transferUnit(llTotal);
                    diskTotalSpace = " " + CheckProduct.transferUnit(llDeviceSize);
                    return ((double)(llTotal * 100) / llDeviceSize);
                }
                diskFreeSpace = " " + CheckProduct.transferUnit(llDeviceSize);
                diskUsedSpace = " " + CheckProduct.transferUnit(llTotal);
                diskTotalSpace = " " + CheckProduct.transferUnit(llDeviceSize);
                return 0;
            }
            return 0;
        }

        /// <summary>
        /// Returns the VolumeName of the first Win32_LogicalDisk whose caption appears in the text
        /// from the first "(" on, such as "E:" in "(E:)". It returns "" for null input, when "(" is
        /// missing or first, or when nothing matches, and never returns null.
        /// </summary>
        public string DiskLabelName(string SelectDisk)
        {
            string driveLettersText = string.Empty;

            if (SelectDisk != null)
            {
                if (SelectDisk.IndexOf("(") > 0)
                {
                    driveLettersText = SelectDisk.Substring(SelectDisk.IndexOf("("), SelectDisk.Length - SelectDisk.IndexOf("("));
                    ManagementObjectSearcher diskQuery = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_LogicalDisk");
                    foreach (ManagementObject drive in diskQuery.Get())
                    {
                        string driveCaption = drive["Caption"].ToString();
                        if (driveLettersText.Contains(driveCaption))
                        {
                            if (drive["VolumeName"] != null)
                            {
                                return drive["VolumeName"].ToString();
                            }
                        }
                    }
                }
                return "";
            }
            return "";
        }

        private void DiskTabLeftMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

        }

        
       /// <summary>
       /// This catch only sees exceptions thrown while the scan is being started, and it clears the
       /// busy flag itself. BackgroundWorker captures failures inside DoWork, and the completed
       /// handler still clears the flag for those.
       /// </summary>
       public void ReScanDrive()
        {
            try
            {
                LoadDriveList();
            }
            catch (Exception ex)
            {
                AppLog.LogEX("LLoadDriveList Fail", ex.ToString());
                global_var.isEliteToolBusy = false;
            }
        }

        /// <summary>
        /// Rebuilds the tabs after a rescan. Old tabs are found by the names tab0 to
        /// tab{tabcount-1} and removed. A new list is then built from DeviceDiskList with the same
        /// rules as InitAfterLoadDrive. Finally either the insert prompt or the tab grid is shown,
        /// depending on whether any tab was made.
        /// </summary>
        public void UpdateDriveTabUI()
        {
            // A name that is not found gives null, and List.Remove(null) then just returns false.
            for (int i = 0; i < tabcount; i++)
            {
                TabItem item = tabDynamic.Items.Cast<TabItem>().Where(k => k.Name.Equals("tab" + i.ToString())).SingleOrDefault();
                tabDynamic.DataContext = null;
                _tabItems.Remove(item);
                tabDynamic.DataContext = _tabItems;
            }
            _tabItems = new List<TabItem>();
            tabcount = 0;

            bool isCloudStorageDisk = false;
            int diskListIndex = 0;
            // Iterates over a copy, so adding to DeviceDiskList during the loop cannot break it.
            foreach (string[] del in global_var.DeviceDiskList.ToArray())
            {
                _tabAdd = new TabItem();
                // The index advances for every entry, shown or not. With entries [a "dp" disk,
                // disk B], B's tab gets Tag 1 and Name "tab0".
                _tabAdd.Tag = diskListIndex++;
                isCloudStorageDisk = false;
                string Label_DiskLabelName = DiskLabelName(del[1] + del[2]);
                // Without a volume label, the header comes from the first matching model keyword,
                // in this order. A volume label takes priority over all of them and gives a header
                // such as "BACKUP (E:)".
                if (string.IsNullOrEmpty(Label_DiskLabelName))
                {
                    if (del[3].ToLower().Contains("storejet transcend"))
                    {
                        _tabAdd.Header = "StoreJet Transcend " + del[2];
                    }
                    else if (del[3].ToLower().Contains("jetflash") || del[3].ToLower().Contains("smi"))
                    {
                        _tabAdd.Header = "JetFlash " + del[2];
                    }
                    else if (del[3].ToLower().Contains("dp"))
                    {
                        // Disks whose WMI model contains "dp" get no tab but stay in
                        // DeviceDiskList; the tabs keep their disk's list index in Tag.
                        isCloudStorageDisk = true;
                    }
                    else if (del[3].ToLower().Contains("jetdrive") || del[3].ToLower().Contains("jdg"))
                    {
                        _tabAdd.Header = "JetDrive " + del[2];
                    }
                    else if (del[1].ToLower().Contains("esd"))
                    {
                        _tabAdd.Header = del[1] + " " + del[2];
                    }
                    else if (del[3].ToLower().Contains("ts-cm10g") && del[1].ToLower().Contains("mts"))
                    {
                        // The text after the first "MTS", in any case, follows a fixed "MTS", so
                        // "X1MTS22" gives "MTS22".
                        _tabAdd.Header = "MTS" + Regex.Split(del[1], "MTS", RegexOptions.IgnoreCase, regexTimeout)[1];
                    }
                    else if (del[3].ToLower().Contains("ts-cm10g") && del[1].ToLower().Contains("mte"))
                    {
                        _tabAdd.Header = "MTE" + Regex.Split(del[1], "MTE", RegexOptions.IgnoreCase, regexTimeout)[1];
                    }
                    else if (del[3].ToLower().Contains("ts-cm10g"))
                    {
                        _tabAdd.Header = del[1];
                    }
                    else
                    {
                        _tabAdd.Header = "StoreJet " + del[2];
                    }
                }
                else
                {
                    _tabAdd.Header = Label_DiskLabelName + " " + del[2];
                }

                // Pads the header with one space on each side, e.g. " BACKUP (E:) ".
                _tabAdd.Header = " " + _tabAdd.Header + " ";
                if (!isCloudStorageDisk)
                {
                    _tabAdd.Name = string.Format("tab{0}", tabcount);
                    tabcount++;
                    _tabItems.Add(_tabAdd);
                }
                // DataContext is set on every pass, and its final value is the full list.
                tabDynamic.DataContext = _tabItems;
            }
            tabDynamic.Items.Refresh();
            // Selecting the first tab raises SelectionChanged, which runs ResolveDeviceDiskList
            // for that tab.
            tabDynamic.SelectedIndex = 0;

            // No tabs means no recognised disk, or only "dp" entries. In that case the function
            // list is not re-enabled.
            if (_tabItems.Count == 0)
            {
                DeviceTabGrid.Visibility = Visibility.Hidden;
                DeviceInsertGrid.Visibility = Visibility.Visible;
                fwInfo.Visibility = Visibility.Visible;
            }
            else
            {
                LoremIpsumList fnClass = LoremIpsumList.Current;
                fnClass.enableFunctionList(true);
                DeviceTabGrid.Visibility = Visibility.Visible;
                DeviceInsertGrid.Visibility = Visibility.Hidden;
            }
        }
        /// <summary>
        /// Manual rescan. It is ignored while a scan or other work holds the busy flag.
        /// </summary>
        private void ReScanDrive_Click(object sender, RoutedEventArgs e)
        {
            if (global_var.isEliteToolBusy == false)
            {
                global_var.isEliteToolBusy = true;
                AppLog.LogCrash("\r\n" + "ReScan Event" + "----------");
                ReScanDrive();
            }
        }

        private void SelectDrive_Change(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Runs the WMI disk query on a BackgroundWorker. A worker created off the UI thread, as it
        /// is from the WMI handlers, raises RunWorkerCompleted on a thread-pool thread, so every UI
        /// change here goes through Dispatcher.BeginInvoke. init true builds the tabs with
        /// InitAfterLoadDrive; otherwise UpdateDriveTabUI rebuilds them.
        /// </summary>
        private void LoadDriveList(bool init = false)
        {
            // The busy flag is held until the scan has finished, so no second scan clears or fills
            // the list meanwhile.
            global_var.isEliteToolBusy = true;
            // The list is cleared on the calling thread before the worker starts, and the worker
            // then adds entries one at a time.
            global_var.DeviceDiskList.Clear();
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s, e) =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Hides the page and starts the busy ring while WMI is queried.
                    mainGrid.Visibility = Visibility.Collapsed;
                    ReScanDriveButton.Visibility = Visibility.Collapsed;
                    deviceRing.IsActive = true;
                }));
                ManagementObjectSearcher disks = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_DiskDrive");
                foreach (ManagementObject disk in disks.Get())
                {
                    isLock = false;
                    // Each entry is a seven-slot array filled by DeviceState index: device path,
                    // model from GetDiskInfo, letter text, WMI model, PID/VID path and serial
                    // number.
                    string[] m_arr = new string[7];
                    string pathPIDVID = string.Empty;
                    m_arr[Convert.ToInt32(DeviceState.PhysicalDrive)] = disk["Name"].ToString();
                    // GetDiskInfo also sets isLock and pathPIDVID. A null model means the disk was
                    // not recognised, and it is not added below.
                    m_arr[(int)DeviceState.ModelName] = GetDiskInfo(m_arr[Convert.ToInt32(DeviceState.PhysicalDrive)], ref isLock, disk["Caption"].ToString(), ref pathPIDVID);
                    m_arr[(int)DeviceState.WMIModel] = disk["Model"].ToString();
                    if (string.IsNullOrEmpty(m_arr[Convert.ToInt32(DeviceState.ModelName)]))
                        AppLog.LogCrash(m_arr[(int)DeviceState.WMIModel]);
                    else
                        AppLog.LogCrash(m_arr[Convert.ToInt32(DeviceState.ModelName)]);
                    if (m_arr[Convert.ToInt32(DeviceState.ModelName)] != null)
                    {
                        m_arr[(int)DeviceState.PIDVIDPath] = pathPIDVID;
                        // The letter text is "(Locked)" for a locked disk, "" for an empty model,
                        // and otherwise comes from FindDiskLetter, e.g. " (E:F:)" for two volumes.
                        if (isLock)
                        {
                            m_arr[Convert.ToInt32(DeviceState.Letter)] = "(Locked)";
                        }
                        else if (m_arr[Convert.ToInt32(DeviceState.ModelName)] == "" || m_arr[Convert.ToInt32(DeviceState.ModelName)] == null)
                        {
                            m_arr[Convert.ToInt32(DeviceState.Letter)] = "";
                        }
                        else
                        {
                            m_arr[Convert.ToInt32(DeviceState.Letter)] = FindDiskLetter(m_arr[Convert.ToInt32(DeviceState.PhysicalDrive)]);
                        }
                        m_arr[Convert.ToInt32(DeviceState.SerialNumber)] = disk["SerialNumber"].ToString();

                        bool isSameDisk = false;
                        if (global_var.DeviceDiskList.ToArray().Length != 0)
                        {
                            foreach (var item in global_var.DeviceDiskList.ToArray())
                            {
                                // An entry counts as a duplicate only when its path, model name,
                                // letter text and WMI model all equal an existing entry. The
                                // serial number is not compared.
                                if (m_arr[0] == item[0] &&
                                        m_arr[1] == item[1] &&
                                        m_arr[2] == item[2] &&
                                        m_arr[3] == item[3])
                                {
                                    isSameDisk = true;
                                }
                            }
                        }

                        if (isSameDisk == false)
                        {
                            global_var.DeviceDiskList.Add(m_arr);
                        }
                    }
                }
            };
            // Inside this block, the nested BeginInvoke queues UpdateDriveTabUI behind the rest of
            // the block. UpdateDriveTabUI then selects tab 0, which reruns ResolveDeviceDiskList
            // for the new tabs.
            worker.RunWorkerCompleted += (s, e) =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                if (init)
                {
                    InitAfterLoadDrive();
                }
                else
                {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            UpdateDriveTabUI();
                        }));
                }
                    // Restores the page, button and ring, then refreshes the details for whatever
                    // tab is selected at that moment. The busy flag is cleared last in this block.
                    mainGrid.Visibility = Visibility.Visible;
                    ReScanDriveButton.Visibility = Visibility.Visible;
                    deviceRing.IsActive = false;
                    ResolveDeviceDiskList();
                    global_var.isEliteToolBusy = false;
                }));
                // Runs on the completing thread right after the UI block is queued, without
                // waiting for it, and receives the newly filled list.
                CheckProduct.checkUnLockDictItemHasRemove(global_var.DeviceDiskList);
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// First tab build after the initial scan. It uses the same header rules and Tag/Name
        /// numbering as UpdateDriveTabUI, with no old tabs to remove and no change to grid
        /// visibility.
        /// </summary>
        private void InitAfterLoadDrive()
        {
            // ----------------------------
            // Get drive info and tab index
            // ----------------------------
            _tabItems = new List<TabItem>();
            tabcount = 0;
            bool isCloudStorageDisk = false;
            int diskListIndex = 0;
            foreach (string[] del in global_var.DeviceDiskList.ToArray())
            {
                _tabAdd = new TabItem();
                _tabAdd.Tag = diskListIndex++;
                isCloudStorageDisk = false;
                string Label_DiskLabelName = DiskLabelName(del[1] + del[2]);
                if (Label_DiskLabelName == "")
                {
                    if (del[3].ToLower().Contains("storejet transcend"))
                    {
                        _tabAdd.Header = "StoreJet Transcend " + del[2];
                    }
                    else if (del[3].ToLower().Contains("jetflash") || del[3].ToLower().Contains("smi"))
                    {
                        _tabAdd.Header = "JetFlash " + del[2];
                    }
                    else if (del[3].ToLower().Contains("dp"))
                    {
                        isCloudStorageDisk = true;
                    }
                    else if (del[3].ToLower().Contains("jetdrive") || del[3].ToLower().Contains("jdg"))
                    {
                        _tabAdd.Header = "JetDrive " + del[2];
                    }
                    else if (del[1].ToLower().Contains("esd"))
                    {
                        _tabAdd.Header = del[1] + " " + del[2];
                    }
                    else if (del[3].ToLower().Contains("ts-cm10g") && del[1].ToLower().Contains("mts"))
                    {
                        _tabAdd.Header = "MTS" + Regex.Split(del[1], "MTS", RegexOptions.IgnoreCase, regexTimeout)[1];
                    }
                    else if (del[3].ToLower().Contains("ts-cm10g") && del[1].ToLower().Contains("mte"))
                    {
                        _tabAdd.Header = "MTE" + Regex.Split(del[1], "MTE", RegexOptions.IgnoreCase, regexTimeout)[1];
                    }
                    else if (del[3].ToLower().Contains("ts-cm10g"))
                    {
                        _tabAdd.Header = del[1];
                    }
                    else
                    {
                        _tabAdd.Header = "StoreJet " + del[2];
                    }
                }
                else
                {
                    _tabAdd.Header = Label_DiskLabelName + " " + del[2];
                }
                _tabAdd.Header = " " + _tabAdd.Header + " ";
                if (!isCloudStorageDisk)
                {
                    _tabAdd.Name = string.Format("tab{0}", (tabcount));
                    tabcount++;
                    _tabItems.Add(_tabAdd);
                }
                tabDynamic.DataContext = _tabItems;
            }
            tabDynamic.SelectedIndex = 0;
        }
        /// <summary>
        /// Uses the text before the first space of fullPath as the device path, and NVMECmd fills
        /// devieInfoArray with identify data. The console line prints fullPath without its first
        /// four characters, so "\\.\PHYSICALDRIVE2" prints as "PHYSICALDRIVE2".
        /// </summary>
        private void getDriveID_NS_SmartTable(string fullPath, ref byte[] devieInfoArray, ref byte[] NSInfoArray, ref byte[] smartInfoArray)
        {
            Console.Write(fullPath.Substring(4, fullPath.Length - 4) + "\n");
            string s = fullPath.Split(' ')[0];
            NVMECmd nvme_cmd = new NVMECmd();
            nvme_cmd.GetNVMeSCSIIDtable(s, ref devieInfoArray);
        }
        /// <summary>
        /// Returns the model name of a recognised disk, or null so LoadDriveList skips it, and sets
        /// isLock and isLockSet from the drive's status. The caption in Name chooses the path.
        /// Exact captions of the first family read ATA identify data over SCSI. Bridge captions
        /// accepted by CheckTSPIDVID ask the native bridge whether an NVMe or SATA disk sits behind
        /// it. Other brand or "esd" captions try ATA data and fall back to NVMe. The remaining
        /// brand captions return a name cut from the caption.
        /// </summary>
        private string GetDiskInfo(string DeviceID, ref bool isLock, string Name, ref string pathPIDVID)
        {
            byte[] bytetest = new byte[512];
            byte[] NVHedriveInfo = new byte[512];
            if ((Name.ToLower() == "storejet usb device") ||
                    (Name.ToLower() == "storejet transcend usb device") ||
                    (Name.ToLower() == "storejet  scsi disk device") ||
                    (Name.ToLower() == "storejet transcend scsi disk device") ||
                    (Name.ToLower() == "storejet scsi disk device"))
            {
                ATAapi.SCSI_GetDiskIDInfo(DeviceID, ref bytetest);
                string ModelName = "";
                // The model text is words 27 to 46 of the 512-byte ATA identify data: 40
                // characters, with the two bytes of each word swapped, then NULs removed and the
                // result trimmed.
                for (int i = 27; i < 47; i++)
                {
                    ModelName += Convert.ToString((char)bytetest[(i * 2) + 1]) + Convert.ToString((char)bytetest[i * 2]);
                }
                ModelName = ModelName.Replace("\0", "").Trim();
                // In byte 256, bit value 4 sets isLock and bit value 2 sets isLockSet. The same
                // test is repeated in the other ATA paths below.
                if ((bytetest[256] & 4) > 0)
                {
                    isLock = true;
                }
                else
                {
                    isLock = false;
                }
                if ((bytetest[256] & 2) > 0)
                {
                    isLockSet = true;
                }
                else
                {
                    isLockSet = false;
                }

                // Returns the identify model only when it contains one of the listed keywords.
                // Otherwise it returns the eight characters of the caption that start at the
                // matched brand word, in their original case.
                if (ModelName.ToLower().Contains("esd") || ModelName.ToLower().Contains("mts") || ModelName.ToLower().Contains("mte") || ModelName.ToLower().Contains("portable"))
                {
                    return ModelName;
                }
                else return Name.Substring(Name.ToLower().IndexOf("storejet"), 8);
            }
            
            // Runs only for a "ts-cm10g" caption that CheckTSPIDVID accepts; that call also fills
            // pathPIDVID.
            if (Name.ToLower().Contains("ts-cm10g") && CheckProduct.CheckTSPIDVID(Name, DeviceID,ref pathPIDVID))
            {
                int isBridge_Status = 0;

                IntPtr h = ATAapi.GetDiskHandler(DeviceID);
                bridge_disk_status diskStatus = new bridge_disk_status();
                // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one. The handle is closed
                // right after the single status call.
                if (IntPtr.Size == 4)//x86
                {
                    isBridge_Status = RTK_GetInterface_32(h, ref diskStatus);
                }
                else if (IntPtr.Size == 8)
                {
                    isBridge_Status = RTK_GetInterface_64(h, ref diskStatus);
                }
                
                ATAClass.CloseHandle(h);
                
                // A non-zero status, or a disk_type other than 0 or 1, falls through to the final
                // return of null, so the disk is not listed.
                if (isBridge_Status == 0)
                {
                    if (diskStatus.disk_type == 0)//NVMe
                    {
                        byte[] NVHedriveInfo02 = new byte[4096];
                        string name00 = "";
                        ATAapi.ReadIDInfo_SCSINVMeRealtek(DeviceID, ref NVHedriveInfo02);

                        // First tries 20 byte-swapped words from offset 54, the ATA-style model
                        // position. If that text lacks "TS", it rereads bytes 24 to 63 unswapped
                        // instead.
                        for (int i = 0; i < 20; i++)
                        {
                            name00 += System.Text.Encoding.Default.GetString(NVHedriveInfo02, (i * 2) + 54 + 1, 1) + System.Text.Encoding.Default.GetString(NVHedriveInfo02, (i * 2) + 54, 1);
                        }
                        name00 = name00.Replace("\0", "").Trim();
                        if (name00.Contains("TS"))
                        {
                            return name00;
                        }
                        else
                        {
                            name00 = string.Empty;
                            System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
                            // Bytes 24 to 63 hold the 40-character model field of NVMe identify
                            // controller data. NULs are removed as they are added.
                            for (int i = 24; i <= 63; i++)
                            {
                                name00 += ascii.GetString(NVHedriveInfo02, i, 1);
                                name00 = name00.Replace("\0", "");
                            }
                            name00 = name00.Trim();
                            return name00;
                        }
                    }
                    else if (diskStatus.disk_type == 1)//SATA
                    {
                        ATAapi.SCSI_GetDiskIDInfo(DeviceID, ref bytetest);
                        string ModelName = "";
                        for (int i = 27; i < 47; i++)
                        {
                            ModelName += Convert.ToString((char)bytetest[(i * 2) + 1]) + Convert.ToString((char)bytetest[i * 2]);
                        }
                        ModelName = ModelName.Replace("\0", "").Trim();
                        if ((bytetest[256] & 4) > 0)
                        {
                            isLock = true;
                        }
                        else
                        {
                            isLock = false;
                        }
                        if ((bytetest[256] & 2) > 0)
                        {
                            isLockSet = true;
                        }
                        else
                        {
                            isLockSet = false;
                        }
                        return ModelName;
                    }
                }
            }
            else if ((Name != null) &&
                       (Name.ToLower().Contains("storejet") || (Name.ToLower().Contains("esd") && CheckProduct.CheckTSPIDVID(Name, DeviceID, ref pathPIDVID))))
            {
                // Reached for captions with the brand word that did not match exactly, or for
                // "esd" captions that pass CheckTSPIDVID. If the identify model lacks both "esd"
                // and the brand word, the disk is treated as NVMe.
                ATAapi.SCSI_GetDiskIDInfo(DeviceID, ref bytetest);
                string name00 = "";
                for (int i = 27; i < 47; i++)
                {
                    name00 += Convert.ToString((char)bytetest[(i * 2) + 1]) + Convert.ToString((char)bytetest[i * 2]);
                }
                name00 = name00.Replace("\0", "").Trim();
                if (name00.ToLower().Contains("esd") || name00.ToLower().Contains("storejet"))
                {

                    if ((bytetest[256] & 4) > 0)
                    {
                        isLock = true;
                    }
                    else
                    {
                        isLock = false;
                    }
                    if ((bytetest[256] & 2) > 0)
                    {
                        isLockSet = true;
                    }
                    else
                    {
                        isLockSet = false;
                    }

                    return name00;
                }
                else
                {
                    name00 = string.Empty;
                    // for NVMe
                    getDriveID_NS_SmartTable(DeviceID, ref NVMedriveInfo, ref NVMeNSInfo, ref NVMeSMARTInfo);
                    // Reads bytes 24 to 63 in order, which is the NVMe model field, with NULs
                    // removed and the result trimmed.
                    for (int i = 24; i < 63; i+=2)
                    {
                        name00 += Convert.ToString((char)NVMedriveInfo[(i)]) + Convert.ToString((char)NVMedriveInfo[(i+1)]);
                    }
                    name00 = name00.Replace("\0", "").Trim();

                    string s = DeviceID;
                    NVMECmd cmd = new NVMECmd();
                    int cdw0 = 0;
                    byte[] buffer = new byte[512];
                    byte[] Buffer = new byte[16];
                    Common_Function _util = new Common_Function();
                    IntPtr h = _util.Create_Handle(s);
                    ATAClass ataClass = new ATAClass();
                    string n;
                    byte[] buffers = new byte[512];
                    ataClass.ReadASMFW_SCSI(h, ref buffers);
                    n = "";
                    // The first six bytes of the firmware read are compared, as uppercase hex,
                    // with a fixed string. On a match the vendor lock query is skipped, both lock
                    // flags are false, and the handle is closed before returning.
                    for (int i = 0; i < 6; i++)
                    {
                        n += buffers[i].ToString("X2");
                    }
                    if (n == "181206811000")
                    {
                        isLock = false;
                        isLockSet = false;
                        _util.closeHandle(h);
                        return name00;
                    }

                    int nsResult = 0;
                    // In the vendor command's reply, bit value 4 of byte 9 sets isLock and bit
                    // value 2 sets isLockSet, mirroring byte 256 of the ATA data.
                    cmd.Nvme_Send_CommandVendor(h, cdw0, ref buffer, ref Buffer, ref nsResult);
                    _util.closeHandle(h);
                    if ((buffer[9] & 4) > 0)
                    {
                        isLock = true;
                    }
                    else
                    {
                        isLock = false;
                    }
                    if ((buffer[9] & 2) > 0)
                    {
                        isLockSet = true;
                    }
                    else
                    {
                        isLockSet = false;
                    }
                    return name00;
                }

            }
            else if ((Name.ToLower().Contains("jetflash") ||
                        Name.ToLower().Contains("transcend") ||
                        Name.ToLower().Contains("jetdrive") ||
                        Name.ToLower().Contains("jdg") ||
                        Name.ToLower().Contains("jetdrivego")))
            {
                // Cuts the caption before " usb", or failing that before " scsi", so "ABC USB
                // Device" gives "ABC". When only the third keyword is found, the result is null.
                // With none of the three, or one at index 0, it is "", and LoadDriveList still
                // adds that disk with an empty letter.
                string retsult_name = "";
                int usb_nidx = Name.ToLower().IndexOf(" usb");
                int scsi_nidx = Name.ToLower().IndexOf(" scsi");
                int transcend_nidx = Name.ToLower().IndexOf(" transcend");
                if (usb_nidx > 0)
                {
                    retsult_name = Name.Substring(0, usb_nidx);
                }
                else if (scsi_nidx > 0)
                {
                    retsult_name = Name.Substring(0, scsi_nidx);
                }
                else if (transcend_nidx > 0)
                {
                    retsult_name = Name.Substring(0, transcend_nidx);
                    return null;
                }
                return retsult_name;
            }
            else if (Name.ToLower().Contains("smi"))
            {
                // Captions containing "smi" get a fixed family name and no lock check.
                return "JetFlash";
            }
            return null;
        }

        // Get Driver Location
        private string FindDiskLetter(string DeviceID)
        {
            // Joins the letters of every volume on one physical drive. It finds the
            // Win32_DiskDriveToDiskPartition row whose drive path matches DeviceID, then takes the
            // quoted DeviceID from every Win32_LogicalDiskToPartition row whose partition text
            // contains "Disk #N,". "\\.\PHYSICALDRIVE2" with volumes E: and F: gives " (E:F:)". It
            // returns "" when no drive row matches.
            string diskLetters = "";
            try
            {
                ManagementObjectSearcher driveToPartitionQuery = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_DiskDriveToDiskPartition");
                ManagementObjectSearcher partitionQuery = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_LogicalDiskToPartition");
                ManagementObjectCollection drivecollection = driveToPartitionQuery.Get();
                ManagementObjectCollection partitioncollection = partitionQuery.Get();

                foreach (ManagementObject item in drivecollection)
                {
                    String Antecedent = "";
                    String diskPrefix = "";
                    if (item["Antecedent"] != null)
                    {
                        Antecedent = item["Antecedent"].ToString();
                    }

                    // "\\.\PHYSICALDRIVE2" becomes "Disk #2,". The trailing comma stops "Disk #1,"
                    // from matching partitions of disk 10 and above.
                    diskPrefix = "Disk #" + DeviceID.ToUpper().Replace("\\\\.\\PHYSICALDRIVE", "") + ",";
                    int nidx = Antecedent.IndexOf("PHYSICALDRIVE");
                    // Compares "PHYSICALDRIVE2", taken from DeviceID after its first four
                    // characters, with the path in the WMI reference, cut from "PHYSICALDRIVE" up
                    // to but not including the closing quote.
                    if (DeviceID.Substring(4) == Antecedent.Substring(nidx, Antecedent.Length - nidx - 1))
                    {
                        foreach (ManagementObject itemdisk in partitioncollection)
                        {
                            String Antecedent1 = "";
                            String Dependent1 = "";
                            if (itemdisk["Antecedent"] != null)
                            {
                                Antecedent1 = itemdisk["Antecedent"] == null ? "No Detect" : itemdisk["Antecedent"].ToString();
                            }
                            if (Antecedent1.Contains(diskPrefix))
                            {
                                if (itemdisk["Dependent"] != null)
                                { nidx = itemdisk["Dependent"].ToString().IndexOf("DeviceID="); }
                                if (nidx > 0)
                                {
                                    if (itemdisk["Dependent"] != null)
                                    {
                                        // Skips the 10 characters of DeviceID=" and drops the
                                        // closing quote, so DeviceID="E:" yields "E:".
                                        diskLetters += itemdisk["Dependent"].ToString().Substring(nidx + 10, itemdisk["Dependent"].ToString().Length - nidx - 11);
                                    }
                                }
                                else
                                {
                                    return "";
                                }
                            }
                            else if (Antecedent1 == "No Detect")
                            {
                                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_PleaseReinsert + " " + DeviceID);
                            }
                        }
                        // A drive with no lettered volume still returns " ()", which hides the
                        // folder button and opens nothing.
                        diskLetters = " (" + diskLetters + ")";
                        return diskLetters;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return "";
        }

        /// <summary>
        /// A locked entry stores idiskindex in global_var.fDevicePage and goes to the lock page.
        /// Otherwise the first letter is opened in the shell when the parentheses hold more than
        /// two characters. " (E:)" has "(" at 1 and ")" at 4, so "E:" is opened; " ()" has a gap of
        /// 1 and does nothing.
        /// </summary>
        private void DestinationFolderImage_Click(object sender, RoutedEventArgs e)
        {
            int openParenIndex = TBDiskLetter.Text.IndexOf("(");  // Get Disk letter

            
            // Lock Disk
            if (!string.IsNullOrEmpty(TBDiskLetter.Text) && (TBDiskLetter.Text.Contains("Lock")))
            {
                global_var.fDevicePage = idiskindex;
                LoremIpsumList fnClass = LoremIpsumList.Current;
                fnClass.goDisklock();
            }
            else if (TBDiskLetter.Text.IndexOf(")") - openParenIndex > 2)
            {
                var dir = TBDiskLetter.Text.Substring(openParenIndex + 1, 2);
                if (Directory.Exists(dir))
                {
                    Process process = new Process();
                    process.StartInfo.FileName = dir;
                    process.Start();
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            RefreshTabs();
        }

        /// <summary>
        /// Stops both watchers and clears the busy flag, so the next load of the page can start its
        /// own scan.
        /// </summary>
        private void TabDynamic_Unloaded(object sender, RoutedEventArgs e)
        {
            scanm_DiskInsert.Stop();
            scanm_DiskRemove.Stop();
            global_var.isEliteToolBusy = false;
        }

        private void FwInfo_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Hand;
            fwInfo.Source = new BitmapImage(new System.Uri("/Images/ic_backup_help_blue.png", UriKind.Relative));
        }

        private void FwInfo_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
            fwInfo.Source = new BitmapImage(new System.Uri("/Images/ic_backup_help_grey.png", UriKind.Relative));
        }

        /// <summary>
        /// Disables the page, opens the help page in the default browser, and blocks the UI thread
        /// for one second before enabling the page again.
        /// </summary>
        private void FwInfo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.IsEnabled = false;
            System.Diagnostics.Process.Start("https://www.device-manual.example/Manual/Elite/#1");
            Thread.Sleep(1000);
            this.IsEnabled = true;
        }

        private void mainGrid_Unloaded(object sender, RoutedEventArgs e)
        {
            mainGrid.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Starts both watchers every time the page loads, then scans unless the busy flag is set.
        /// If the constructor's first scan is still running, the flag makes this scan skip.
        /// </summary>
        private void TabDynamic_Loaded(object sender, RoutedEventArgs e)
        {
            scanm_DiskInsert.Start();
            scanm_DiskRemove.Start();
            if (global_var.isEliteToolBusy == false)
            {
                AppLog.LogCrash("===============================================================================" + "\r\n" + "[DevicePg]");
                global_var.isEliteToolBusy = true;
                ReScanDrive();
            }
        }
    }
}
