/*
 * Drives the disk-lock page for the disk chosen in DiskList: it reads that disk's lock state and
 * picks which password page to show. SelectDrive_ChangebyLeftRightButton reads lock bits from SCSI
 * identify data or from an NVMe vendor command, then sets the images, buttons and NowStatus.
 * Image_Device_click blocks re-entry and awaits switchState, which checks firmware and model,
 * picks the ATA API object, loads the registry hint and calls ShowPageState. DiskSpace turns WMI
 * sizes into GB strings and a used percentage, and ParseSMARTHealthInfo turns two SMART attributes
 * into a percentage. These methods share selectedDiskIndex, DiskList, isLock, isLockSet and
 * LockHintText with the rest of the partial class.
 */
using ATALibrary;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Win_Elite_App.Pages.Disklock
{
    /// <summary>
    /// DiskLockPg.xaml 的互動邏輯
    /// </summary>
    public partial class DiskLockPg : UserControl
    {
        //Check device lock state when user click a disk in the List Box
        private void SelectDrive_ChangebyLeftRightButton()
        {
            // The empty catch swallows any exception from the reads or UI updates. A failed read
            // therefore leaves the controls as the previous call left them.
            try
            {
                // SCSI_GetDiskIDInfo fills this 512-byte buffer with the identify data that is
                // parsed below.
                byte[] data = new byte[512];

                // -1 means no disk is selected, and the method then does nothing.
                if (selectedDiskIndex != -1)
                {
                    DriveListBox.SelectedIndex = selectedDiskIndex;
                    // Each DiskList row is a string array: column 0 is the physical drive path, 1
                    // the label, 2 the drive letter, 5 the value passed to bIsSCSIDevice and 7 a
                    // flag parsed as a boolean.
                    TBDiskLetter.Text = DiskList[selectedDiskIndex][2];
                    TBDiskLabel.Text = DiskList[selectedDiskIndex][1];

                    #region Set description by storage types
                    TBDiskLetter_LockPg.Text = TBDiskLetter.Text;
                    tbDLetter.Text = TBDiskLetter.Text;
                    tbDLabel.Text = TBDiskLabel.Text;
                    TBDiskLetter_UnLockPg.Text = TBDiskLetter.Text;
                    TBDiskLabel_LockPg.Text = TBDiskLabel.Text;
                    TBDiskLabel_UnLockPg.Text = TBDiskLabel.Text;
                    // Convert.ToBoolean accepts only "True" or "False", ignoring case. Any other
                    // text throws into the empty catch, so the lock state below is never read.
                    if (Convert.ToBoolean(DiskList[selectedDiskIndex][7])) // Enclosure device
                    {
                        DiskImage.IsEnabled = false;
                        #region Firmware Update button
                        FirmwareUpdateGrid.Visibility = Visibility.Visible;
                        // If windowsOS contains Win8 or Win11, the not-supported title is shown
                        // instead of the update title. Every other version shows the update title.
                        if (global_var.windowsOS.Contains(WhatEvent.OS_Win8) || global_var.windowsOS.Contains(WhatEvent.OS_Win11))
                        {
                            FirmwareUpdateNotSupportTitle.Visibility = Visibility.Visible;
                            FirmwareUpdateTitle.Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            FirmwareUpdateNotSupportTitle.Visibility = Visibility.Hidden;
                            FirmwareUpdateTitle.Visibility = Visibility.Visible;
                        }
                        #endregion
                    }
                    else
                    {
                        DiskImage.IsEnabled = true;
                        FirmwareUpdateGrid.Visibility = Visibility.Hidden;
                    }
                    #endregion

                    // SelectedItem is a DiskDrive only after the SelectedIndex assignment above.
                    // The loop then finds the DiskList row whose column 0 equals its driveName.
                    if (DriveListBox.SelectedItem is DiskDrive selectedDisk)//確認已選擇硬碟 
                    {
                        for (int i = 0; i < DiskList.Count; i++)
                        {
                            if (selectedDisk.driveName == DiskList[i][0])
                            {
                                ATAapi.SCSI_GetDiskIDInfo(DiskList[i][0], ref data);
                                string diskModelName = "";
                                // Bytes 54 through 93 are read as 20 pairs, and each pair is
                                // emitted second byte first. For example, 'B' at 54 and 'A' at 55
                                // give "AB".
                                for (int k = 54; k < 93; k += 2)
                                {
                                    diskModelName += Convert.ToString((char)(data[k + 1])) + Convert.ToString(((char)data[k]));
                                }
                                // Trimming and removing every NUL and space leaves a model string
                                // with no spaces, which the substring tests below rely on.
                                diskModelName = diskModelName.Trim().Replace("\0", "").Replace(" ", "");
                                // Drives whose model contains either listed substring, or that
                                // bIsSCSIDevice accepts, take their lock bits from byte 256 of the
                                // identify data. All other drives go through the NVMe vendor
                                // command.
                                if (diskModelName.ToLower().Contains("esd") || diskModelName.ToLower().Contains("storejet") || bIsSCSIDevice(DiskList[i][5]))
                                {
                                    // Mask 4 sets isLock and mask 2 sets isLockSet. A byte of 0x06
                                    // makes both true, and 0x02 makes only isLockSet true.
                                    if ((data[256] & 4) > 0)
                                        isLock = true;
                                    else
                                        isLock = false;
                                    if ((data[256] & 2) > 0)
                                        isLockSet = true;
                                    else
                                        isLockSet = false;
                                }
                                else
                                {
                                    //check NVMe device lock information
                                    string tmpPhyDrv = DiskList[i][0];
                                    // The handle is opened for the physical drive and closed right
                                    // after the one vendor command, before block is read.
                                    // ErrorCode is a class field passed by ref.
                                    int select = 0;
                                    byte[] block = new byte[512];
                                    byte[] result = new byte[16];
                                    NVME.NVMECmd nvme = new NVME.NVMECmd();
                                    global::Common.Common_Function comFun = new global::Common.Common_Function();
                                    IntPtr handle = comFun.Create_Handle(tmpPhyDrv);
                                    nvme.Nvme_Send_CommandVendor(handle, select, ref block, ref result, ref ErrorCode);
                                    comFun.closeHandle(handle);

                                    // The same two masks are applied here, but to byte 9 of the
                                    // returned block.
                                    if ((block[9] & 4) > 0)
                                        isLock = true;
                                    else
                                        isLock = false;
                                    if ((block[9] & 2) > 0)
                                        isLockSet = true;
                                    else
                                        isLockSet = false;
                                }
                                // A locked drive with a password set, or any unlocked drive,
                                // changes the picture, buttons and NowStatus. A locked drive with
                                // no password set leaves them as they were for the last disk.
                                if (isLock == true && isLockSet == true)
                                {
                                    // This lock picture is replaced below when the label matches
                                    // one of the device pictures.
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/disklock_png/ic_security_lockeddisk_selected.png", UriKind.Relative));
                                    DeviceLock.Visibility = Visibility.Visible;
                                    // While the drive is locked, the lock page shows the
                                    // unknown-letter resource text in place of the drive letter.
                                    this.TBDiskLetter_LockPg.Text = Win_Elite_App.Resources.Resources.LUnknown;
                                    CharLimiteMsgTxBlk.Visibility = Visibility.Visible;
                                    SetPWBtn.Visibility = Visibility.Hidden;
                                    ResetPWBtn.Visibility = Visibility.Visible;
                                    RemovePWBtn.Visibility = Visibility.Visible;
                                    NowStatus = "Lock";
                                    if (NowStatus == BeforeStatus && BeforeStatus != "")
                                    {

                                    }
                                }
                                else if (isLock == false)
                                {
                                    // On an unlocked drive, a set password gives "Unlock" with
                                    // reset and remove offered. No password gives "None" with only
                                    // set offered.
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/disklock_png/ic_disklock_disk_selected.png", UriKind.Relative));
                                    DeviceLock.Visibility = Visibility.Hidden;
                                    if (isLockSet == true)//set password    -> need unset           
                                    {

                                        this.CharLimiteMsgTxBlk.Visibility = Visibility.Visible;
                                        this.SetPWBtn.Visibility = Visibility.Hidden;
                                        ResetPWBtn.Visibility = Visibility.Visible;
                                        RemovePWBtn.Visibility = Visibility.Visible;
                                        NowStatus = "Unlock";
                                    }
                                    else//unset password     -> need set
                                    {  
                                        this.CharLimiteMsgTxBlk.Visibility = Visibility.Hidden;
                                        this.SetPWBtn.Visibility = Visibility.Visible;
                                        ResetPWBtn.Visibility = Visibility.Hidden;
                                        RemovePWBtn.Visibility = Visibility.Hidden;
                                        NowStatus = "None";
                                        if (NowStatus == BeforeStatus)
                                        {
                                        }
                                    }

                                }

                                // Column 1 of the selected row, lowercased, picks a device picture
                                // by substring, and the first match wins. A match overwrites the
                                // picture chosen above, while DeviceLock keeps its visibility.
                                string diskSN = DiskList[selectedDiskIndex][1].ToLower(); //顯示硬碟的Image
                                if (diskSN.Contains("esd260c"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/device_png/img_Elite_ESD260C.png", UriKind.Relative));
                                }
                                else if (diskSN.Contains("esd265c"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/device_png/img_Elite_ESD265C.png", UriKind.Relative));
                                }
                                else if (diskSN.Contains("esd270c"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/device_png/img_Elite_ESD270C.png", UriKind.Relative));
                                }
                                else if (diskSN.Contains("esd300c"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/device_png/img_Elite_ESD300C.png", UriKind.Relative));
                                }
                                else if (diskSN.Contains("esd300p"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/device_png/img_Elite_ESD300P.png", UriKind.Relative));
                                }
                                else if (diskSN.Contains("esd300s"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/device_png/img_Elite_ESD300S.png", UriKind.Relative));
                                }
                                else if (diskSN.Contains("esd310c"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/device_png/img_Elite_ESD310C.png", UriKind.Relative));
                                }
                                else if (diskSN.Contains("esd310p"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/device_png/img_Elite_ESD310P.png", UriKind.Relative));
                                }
                                else if (diskSN.Contains("esd310s"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/device_png/img_Elite_ESD310S.png", UriKind.Relative));
                                }
                                else if (diskSN.Contains("esd320a"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/device_png/img_Elite_ESD320A.png", UriKind.Relative));
                                }
                                else if (diskSN.Contains("esd330c"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/device_png/img_Elite_ESD330C.png", UriKind.Relative));
                                }
                                else if (diskSN.Contains("esd360c"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/device_png/img_Elite_ESD360C.png", UriKind.Relative));
                                }
                                else if (diskSN.Contains("esd370c"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/device_png/img_Elite_ESD370C.png", UriKind.Relative));
                                }
                                else if (diskSN.Contains("esd380c"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/device_png/img_Elite_ESD380C.png", UriKind.Relative));
                                }
                                else if (diskSN.Contains("esd410c"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/device_png/img_Elite_ESD410C.png", UriKind.Relative));
                                }
                                else if (diskSN.Contains("esd420c"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/device_png/img_Elite_ESD420C.png", UriKind.Relative));
                                }
                                else if (diskSN.Contains("esd420g"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri(@"/Images/device_png/img_Elite_ESD420G.png", UriKind.Relative));
                                }
                                else
                                {
                                    // With no match, the earlier picture stays and DeviceLock is
                                    // made visible, even for an unlocked drive.
                                    DeviceLock.Visibility = Visibility.Visible;
                                }
                                // Only the first row whose physical drive matches is handled.
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {

            }

        }

        private int ParseSMARTHealthInfo(byte[] buf_smart)
        {
            // buf_smart is read as 30 entries of 12 bytes starting at offset 2, so it must hold at
            // least 362 bytes. An entry whose id byte is zero is skipped.
            int a = 0, b = 0, result = 0;
            float total_left = 0, total_used = 0;

            for (int j = 0; j < 30; j++)
            {
                if (buf_smart[2 + j * 12] != 0)
                {
                    // The id is compared as two-digit uppercase hex text, so 0xA7 becomes "A7".
                    string attrib = buf_smart[2 + j * 12].ToString("X2");

                    if (attrib == "A7")
                    {
                        // The raw value is the four bytes at entry offsets 5 to 8, little-endian.
                        // Bytes 01 00 00 00 give 1, and 00 01 00 00 give 256.
                        for (int k = 3; k >= 0; k--)
                        {
                            a = (a << 8) + buf_smart[2 + j * 12 + k + 5];
                        }
                        total_used = a;//total erase count
                    }
                    else if (attrib == "A8")
                    {
                        for (int k = 3; k >= 0; k--)
                        {
                            b = (b << 8) + buf_smart[2 + j * 12 + k + 5];
                        }
                        total_left = b;//remain total erase count
                        // The result is computed when the A8 entry is met, using whatever A7 value
                        // was read before it. With A7 = 100 and A8 = 1000: (1000 - 100) / 1000 *
                        // 100 = 90. If A8 comes first, total_used is still 0 and the result is
                        // 100.
                        result = (int)(((total_left - total_used) / total_left) * 100);
                    }
                }
            }
            // The result is 0 when no A8 entry is present.
            return result;
        }
        public double DiskSpace(string SelectDisk, string phyDrv, ref string diskFreeSpace, ref string diskUsedSpace, ref string diskTotalSpace, ulong MAX_LBA)
        {
            // The RAID path skips WMI. MAX_LBA is halved and divided by 1024 twice, which treats
            // each LBA as 512 bytes: 1,953,525,168 gives 931.5 GB. Free and used are fixed at 0.
            if (phyDrv == "RAID")
            {
                diskFreeSpace = " 0 GB";
                diskUsedSpace = " 0 GB";
                diskTotalSpace = " " + (MAX_LBA / 1024.0 / 1024 / 2).ToString("F1") + " GB";
                return 0;
            }
            // The total comes from the Win32_DiskDrive whose DeviceID equals phyDrv, ignoring
            // case. If none matches, TotalBytes stays 0.
            ManagementObjectSearcher diskDrvSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_DiskDrive");
            var diskDrives = diskDrvSearcher.Get();
            string volume;

            long FreeBytes = 0;
            long UsedBytes = 0;
            long TotalBytes = 0;

            foreach (ManagementObject drive in diskDrives)
            {
                if (drive["DeviceID"] != null && drive["DeviceID"].ToString().ToUpper() == phyDrv.ToUpper())
                {
                    TotalBytes = Convert.ToInt64(drive["Size"].ToString());
                }
            }
            if (SelectDisk != null)
            {
                // The volume text runs from the first "(" to the end of SelectDisk. IndexOf > 0
                // sends a string that starts with "(" to the else branch.
                if (SelectDisk.IndexOf("(") > 0)
                {
                    volume = SelectDisk.Substring(SelectDisk.IndexOf("("), SelectDisk.Length - SelectDisk.IndexOf("("));
                    ManagementObjectSearcher query = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_LogicalDisk");
                    foreach (ManagementObject mo in query.Get())
                    {
                        string caption = mo["Caption"].ToString();
                        // Every logical disk whose Caption appears in that text adds Size minus
                        // FreeSpace. For example, "(E: F:)" counts both E: and F:.
                        if (volume.Contains(caption))
                        {
                            if (mo["Size"] != null && mo["FreeSpace"] != null)
                            {
                                UsedBytes = UsedBytes + (Convert.ToInt64(mo["Size"].ToString()) - Convert.ToInt64(mo["FreeSpace"].ToString()));
                            }
                        }
                    }
                    // Free space is the disk total minus the summed used space, not the volumes'
                    // FreeSpace, so unpartitioned space counts as free. Dividing by 1024³ with F1
                    // turns 500,107,862,016 bytes into "465.8".
                    diskFreeSpace = " " + ((TotalBytes - UsedBytes) / 1024.0 / 1024 / 1024).ToString("F1") + " GB";
                    diskUsedSpace = " " + (UsedBytes / 1024.0 / 1024 / 1024).ToString("F1") + " GB";
                    diskTotalSpace = " " + (TotalBytes / 1024.0 / 1024 / 1024).ToString("F1") + " GB";
                    // The return value is the used percentage: 100 GiB used on a 465.8 GiB disk
                    // returns about 21.5.
                    return ((double)UsedBytes * 100) / TotalBytes;
                }
                else
                {
                    // Without a "(", the whole disk is reported as free and 0 is returned.
                    diskFreeSpace = " " + (TotalBytes / 1024.0 / 1024 / 1024).ToString("F1") + " GB";
                    diskUsedSpace = " " + (UsedBytes / 1024.0 / 1024 / 1024).ToString("F1") + " GB";
                    diskTotalSpace = " " + (TotalBytes / 1024.0 / 1024 / 1024).ToString("F1") + " GB";
                    return 0;
                }
            }

            // When SelectDisk is null, the ref strings are left unchanged.
            return 0;
        }
        private void ResetPWBtn_Click_1(object sender, RoutedEventArgs e)
        {
            #region 按下 ResetPWBtn 按鈕
            
            #endregion
            
        }
        private void RemovePWBtn_Click_1(object sender, RoutedEventArgs e)
        {
            #region 按下 RemovePWBtn 按鈕
            
            #endregion
            
        }
        private void DiskTabLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
        }



        private void Image_MouseEnter(object sender, MouseEventArgs e)
        {
            #region 滑鼠移進圖示變藍色外框
            BrushConverter converter = new BrushConverter();
            // The hex text is converted into a brush on each hover. Image_MouseLeave restores
            // white.
            this.BorderImgDisk.BorderBrush = (Brush)converter.ConvertFrom("#007AFF");
            #endregion
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            this.BorderImgDisk.BorderBrush = Brushes.White;
        }

        private async void Image_Device_click(object sender, MouseEventArgs e)
        {
            // isSwitchingState blocks a second click while switchState is still being awaited.
            // Only the finally block clears it.
            if (isSwitchingState)
            {
                return; // Prevent re-entrance from rapid mouse events
            }
            // This range check guards the log line below and the DiskList reads in switchState.
            if (selectedDiskIndex < 0 || selectedDiskIndex >= DiskList.Count)
            {
                return;
            }
            isSwitchingState = true;

            // This reads DiskList with selectedDiskIndex, which the check above keeps within
            // range.
            AppLog.LogCrash("\r\nDevice: " + DiskList[selectedDiskIndex][1] + "----------");

            // 1. Hide Pages + Show Loading
            this.mainGrid.Visibility = Visibility.Collapsed;
            deviceRing.IsActive = true;

            try
            {
                // Exceptions are logged, not rethrown. An async void handler has no caller that
                // could receive them.
                await switchState();
            }
            catch (Exception ex)
            {
                AppLog.LogCrash("switchState: " + ex);
            }
            finally
            {
                // The finally block undoes the dimming and disabling done in switchState,
                // including after its early returns.
                this.mainGrid.Visibility = Visibility.Visible;
                this.mainGrid.Opacity = 1;
                this.mainGrid.IsEnabled = true;
                deviceRing.IsActive = false;
                isSwitchingState = false;
            }
        }

        async Task switchState()
        {
            // Disable during processing
            this.mainGrid.Opacity = 0.5;
            this.mainGrid.IsEnabled = false;
            deviceRing.IsActive = true;

            // isEnclosureDevice is reset on each call. It becomes true only when the firmware and
            // model checks below both pass.
            isEnclosureDevice = false;
            string phyDrive = DiskList[selectedDiskIndex][0];
            string caption = DiskList[selectedDiskIndex][5];
            string modelName = DiskList[selectedDiskIndex][1];
            string sn = DiskList[selectedDiskIndex][6]; //add mc2 for unlock hint 

            // Only drives listed in ASMFWDict go through the firmware and model checks. Other
            // drives go straight to choosing the API.
            if (ASMFWDict.ContainsKey(phyDrive))
            {
                string sFW = ASMFWDict[phyDrive];

                // GetDiskInfo runs on a worker thread and writes isLock, isPWExpired and isNVMe
                // through ref.
                string deviceModel = await Task.Run(() =>
                {
                    string model;
                    bool needReboot = false;
                    bool result;
                    int attempt = 0;
                    do
                    {
                        // The model is read up to three times, 200 ms apart, while it contains any
                        // character other than letters, digits, space or hyphen. The last read is
                        // returned even if still irregular.
                        if (attempt > 0) Thread.Sleep(200);

                        model = string.Empty;
                        GetDiskInfo(phyDrive, ref isLock, caption, ref isPWExpired, ref isNVMe, ref model, ref needReboot);

                        string trimmedModel = model.Trim();
                        AppLog.LogCrash("trimmedModel = " + trimmedModel);

                        result = trimmedModel.Any(c => !Char.IsLetterOrDigit(c) && c != ' ' && c != '-');
                        attempt++;
                    }
                    while (result && attempt < 3);
                    return model;
                });
                string trimmedDeviceModel = deviceModel.Trim();

                // Firmware at or above the fixed threshold goes on to the model check. Older
                // firmware shows ASMUpdateHint modally, and the method stops without choosing a
                // page.
                if (CompareASMFW("140227_A1_4A_05", sFW))
                {
                    // The model passes if it starts with "TS" and contains one of the listed
                    // names, or if it starts with either of the other two prefixes. Any other
                    // model gets the hint page, and the method stops before an API is chosen.
                    if (!((trimmedDeviceModel.StartsWith("TS") && (deviceModel.Contains("SSD230S") || deviceModel.Contains("SSD250N") || deviceModel.Contains("SSD370S") || deviceModel.Contains("SSD220S") || deviceModel.Contains("SSD220Q") || deviceModel.Contains("SSD225S"))) || trimmedDeviceModel.StartsWith("WD") || trimmedDeviceModel.StartsWith("ST")))
                    {
                        AppLog.LogCrash("Model = " + deviceModel + " isLock = " + isLock + " isPWExpired = " + isPWExpired);
                        ShowPageState((int)PageState.ASMHintState);
                        return;
                    }
                    isEnclosureDevice = true;
                }
                else
                {
                    ASMUpdateHint dialog = new ASMUpdateHint();
                    dialog.Owner = System.Windows.Application.Current.MainWindow;
                    dialog.ShowDialog();
                    return;
                }
            }


            //add mc2 for unlock hint 
            if (await Task.Run(() => isSM2320or2322Device(modelName, phyDrive)) == true)
            {
                //2320 or 2322 controller support more devices
                api = new ATALibrary.SM2320api();
            }
            else
            {
                // The controller check opens the drive, so it runs on a worker thread. api is
                // replaced on every call.
                api = new ATALibrary.ATAapi();
            }
            
            //add mc2 for unlock hint 
            if (DiskList.Count == 0 || selectedDiskIndex >= DiskList.Count)
            {
                // The index is checked again after the awaits. If it no longer fits DiskList, the
                // method returns without changing pages.
                return;
            }
            Common_Function comFun = new Common_Function();
            // The registry value is looked up by the serial in column 6. A null result becomes an
            // empty LockHintText, and ApplyLockHintVisibility then receives false.
            var value = comFun.getRegistryValue(sn);
            LockHintText = value?.ToString() ?? "";


            // The branch is chosen by the drive-letter text. "(Locked)" leads to the unlock page,
            // and any other text leads to a status query.
            if (TBDiskLetter.Text == "(Locked)")
            {
                PWBoxUnlockPW.Password = "";
                PWBoxTextUnlockPW.Text = "";
                ButtonUnlockPW.IsEnabled = false;
                UnlockWithDisable.IsChecked = false;
                
                // The open button's Click handler runs first. ApplyLockHintVisibility then sets
                // the final visibility of the hint controls.
                UnlockHintOpenButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

                ApplyLockHintVisibility(value != null);

                await LoadUnlockPageInfoAsync(); // 非同步載入內容
                // The index is checked again after LoadUnlockPageInfoAsync, before the page is
                // switched.
                if (DiskList.Count == 0 || selectedDiskIndex >= DiskList.Count)
                {
                    return;
                }
                ShowPageState((int)PageState.UnLockPWState); // 切換到解鎖頁面
            }
            else
            {
                // A status containing " password is set," shows only the reinsert message, and no
                // page is changed.
                string diskType = sIsLockSet(false);//Get Disk Status 
                if (diskType.Contains(" password is set,"))
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_success.png", Win_Elite_App.Resources.Resources.Reinsert);
                }
                else
                {
                    // Every password box and its text mirror is cleared, so no earlier entry
                    // carries over to the next page.
                    PWBox.Password = "";
                    PWBoxText.Text = "";
                    ConfirmPWBox.Password = "";
                    ConfirmPWBoxText.Text = "";
                    PWBoxDisablePW.Password = "";
                    PWBoxTextDisablePW.Text = "";
                    PWBoxOriginModifyPW.Password = PWBoxModifyPW.Password = ConfirmPWBoxModifyPW.Password = "";
                    PWBoxTextOriginModifyPW.Text = PWBoxTextModifyPW.Text = ConfirmPWBoxTextModifyPW.Text = "";
                    ButtonUnlockPW.IsEnabled = false;
                    LockHint.Text = "";
                    //auto hint
                    UnlockHintOpenButtonDisable.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));//自動叫出Hint
                    ApplyLockHintVisibility(value != null);

                    // The page is chosen by matching status text: 2 (unlock, change or remove the
                    // password) for a drive that unlocks with a password, 3 otherwise.
                    if (diskType.Contains("unlock with password"))
                    {
                        ShowPageState((int)PageState.LockedState);
                    }
                    else
                    {
                        ShowPageState((int)PageState.SetPWState);
                    }
                }

            }
        }

        //add mc2 for unlock hint 
        private void ApplyLockHintVisibility(bool hasRegistryValue)
        {
            // The hint shows only when the registry returned a value and that value is not empty.
            // Open buttons are then Hidden, which keeps their layout space. Otherwise all six
            // controls are Collapsed.
            if (hasRegistryValue && LockHintText!="")
            {
                UnlockHintTitle.Visibility = Visibility.Visible;
                UnlockHintCloseButton.Visibility = Visibility.Visible;
                UnlockHintOpenButton.Visibility = Visibility.Hidden;
                UnlockHintTitleDisable.Visibility = Visibility.Visible;
                UnlockHintCloseButtonDisable.Visibility = Visibility.Visible;
                UnlockHintOpenButtonDisable.Visibility = Visibility.Hidden;
            }
            else
            {
                UnlockHintTitle.Visibility = Visibility.Collapsed;
                UnlockHintCloseButton.Visibility = Visibility.Collapsed;
                UnlockHintOpenButton.Visibility = Visibility.Collapsed;
                UnlockHintTitleDisable.Visibility = Visibility.Collapsed;
                UnlockHintCloseButtonDisable.Visibility = Visibility.Collapsed;
                UnlockHintOpenButtonDisable.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// fw is split on "_". Its third field supplies two characters, compared with cfw[8] and
        /// cfw[9], and its fourth field is a number compared with the two digits at cfw[10..11].
        /// For "140227_A1_4A_05", cfw[8..9] is compared with "4a" first, by character code and in
        /// order, and only when equal must cfw[10..11] be ≥ 5. fw is lowercased but cfw is not, and
        /// cfw must hold at least 12 characters.
        /// </summary>
        private bool CompareASMFW(string fw, string cfw)
        {
            // fw needs at least four "_" fields. A fourth field that is not a number makes
            // Convert.ToInt32 throw.
            string[] aryFW = fw.ToLower().Split('_');
            int ff = Convert.ToInt32(aryFW[3]);
            // Characters 10 and 11 of cfw are read as one number, so "07" gives 7, which passes
            // against 5.
            int cf = Convert.ToInt32(cfw[10].ToString() + cfw[11].ToString());
            // This compares two characters of cfw from index 8 with the first two of the third
            // field. "4b" there gives mid > 0 and true whatever the digits. "4a" with digits "03"
            // gives false.
            int mid = string.CompareOrdinal(cfw, 8, aryFW[2], 0, 2);
            if (mid > 0 || (mid == 0 && cf >= ff))
            {
                return true;
            }
            else
                return false;
        }


        private bool isSM2320or2322Device(string modelName, string Phydisk)
        {
            // The drive is opened only when the uppercased model contains an entry of
            // OTPDeviceList. Otherwise the method returns false without touching the device.
            if (OTPDeviceList.Any(str => modelName.ToUpper().Contains(str)))
            {
                string strScsiControllerName = string.Empty;
                Common_Function comFun = new Common_Function();
                IntPtr handle = comFun.Create_Handle(Phydisk);
                NVME.NVMECmd nvmeCmd = new NVME.NVMECmd();
                strScsiControllerName = nvmeCmd.GetSCSIControllerName(handle);
                comFun.closeHandle(handle);
                // Only an exact match with either of the two controller names returns true.
                if (strScsiControllerName == "SM2320" || strScsiControllerName == "SM2322")
                    return true;
            }
            return false;
        }
    }
}
