/*
 * Scans the attached disks and fills the drive picker of the disk lock page. LoadDriveList blanks
 * the page on the UI thread. A BackgroundWorker then enumerates Win32_DiskDrive while holding
 * ASMTUSB_locker, asks GetDiskInfo for each disk's label and its lock, password-expiry, NVMe and
 * firmware-update flags, and asks FindDiskLetter for its volume letters. Results build up in local
 * collections and are copied into DiskList and ASMFWDict only in the completion handler, back on
 * the dispatcher. That handler rebuilds the list box and calls AutoSelectExternalDrive to show the
 * first disk. global_var.bSecurityBlockOTB is raised at the start of a scan and lowered in that
 * handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ATALibrary;
using Common;
using FirstFloor.ModernUI.Windows;
using Common_Function = Common.Common_Function;
using Resources = Win_Elite_App.Resources.Resources;

namespace Win_Elite_App.Pages.Disklock
{
    /// <summary>
    /// Interaction logic for DiskLockPg.xaml
    /// </summary>
    public partial class DiskLockPg : UserControl
    {
        /// <summary>
        /// Rebuilds DiskList, ASMFWDict and DriveListBox from a fresh hardware scan in three
        /// stages: a UI reset posted to the dispatcher, a background scan that touches only local
        /// collections, and a completion step that swaps the results in on the UI thread. Because
        /// of this split, the UI-bound collections are only changed from dispatcher callbacks.
        /// </summary>
        private void LoadDriveList()
        {
            // Lowered in the completion handler below. BackgroundWorker raises RunWorkerCompleted
            // even when DoWork throws, so the flag is released after a failed scan too.
            global_var.bSecurityBlockOTB = true;
            // Posted rather than run inline, so the page hides and the spinner starts without
            // waiting. This post is queued ahead of the completion handler's own post, so these
            // clears come before the refill.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                mainGrid.Visibility = Visibility.Collapsed;
                deviceRing.IsActive = true;

                LeftButton.Visibility = Visibility.Hidden;
                RightButton.Visibility = Visibility.Hidden;

                DiskList.Clear();
                DriveListBox.Items.Clear();
                ASMFWDict.Clear();
            }));

            // Counts disks left out of the list under the 1153E rule below. The completion handler
            // uses it to shift a remembered page index that no longer matches by name.
            int iCTL1153ECount = 0;

            // Each entry is an eight-slot array: [0] WMI Name, [1] label from GetDiskInfo, [2]
            // "(Locked)", "" or drive letters, [3] "PWExpired" or "", [4] "NVMe" or "", [5] WMI
            // Caption, [6] WMI SerialNumber, [7] the firmware-update flag as "True" or "False".
            var newDiskList = new List<string[]>();
            // Maps a disk's WMI Name to the firmware version that OTB_Checker reported for its
            // 1153E chip.
            var newASMFWDict = new Dictionary<string, string>();

            var updateBw = new BackgroundWorker();
            updateBw.DoWork += (s, de) =>
            {
                // The USB scan and all per-disk queries run while holding ASMTUSB_locker, so
                // another holder of the lock cannot replace ASMTUSBDevList in the middle of the
                // loop.
                lock (ASMTUSB_locker)
                {
                    ASMTUSBDevList = global_var.OTBDevice_Monitor.ScanUSB();
                string sChipTypeName = "";
                string sFWVersion = "";
                var selectQuery = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_DiskDrive");
                // Walks each physical disk reported by WMI. A disk for which GetDiskInfo returns
                // null, or whose label the 1153E rule nulls, never reaches newDiskList.
                foreach (ManagementObject wmi_HD in selectQuery.Get())
                {
                        isLock = false;
                        isPWExpired = false;
                        isNVMe = false;

                        // GetDiskInfo only ever sets this to true, so it must start false for each
                        // disk.
                        var needUpdateFW = false;

                        var tmpArray = new string[8];
                    tmpArray[0] = wmi_HD["Name"].ToString();
                        var modelText = "";

                        // A null result means the disk is not listed; otherwise the result is the
                        // label. The Caption goes in as GetDiskInfo's Name parameter and chooses
                        // its query path. modelText is filled but not stored in the entry.
                        tmpArray[1] = GetDiskInfo(tmpArray[0], ref isLock, wmi_HD["Caption"].ToString(), ref isPWExpired,
                            ref isNVMe,
                            ref modelText, ref needUpdateFW);

                        // Matches the disk to a scanned USB device by checking whether the
                        // device's physical address, as text, occurs in the disk Name. For
                        // example, an address printing as 2 is found in "\\.\PHYSICALDRIVE2".
                        for (var i = 0; i < ASMTUSBDevList.DevNums; i++)
                        {
                            if (tmpArray[0].Contains(ASMTUSBDevList.Devs[i].m_ucPhysicalAddress.ToString()))
                            {
                                // Only devices reporting chip type 0xcc are looked up further.
                                // GetChip fills the chip name and firmware version and must return
                                // true for either to be used.
                                if (ASMTUSBDevList.Devs[i].m_ucChipType == 0xcc &&
                                    OTB_Checker.GetChip(
                                        Convert.ToInt16(ASMTUSBDevList.Devs[i].m_ucPhysicalAddress), ref sChipTypeName,
                                        ref sFWVersion))
                                {
                                    // Outside Win7, a disk on a 1153E chip whose label contains
                                    // "esd" is dropped and counted. On Win7 the same disk falls to
                                    // the next branch, and its firmware version is recorded
                                    // instead.
                                    if (sChipTypeName == "1153E" && tmpArray[1] != null &&
                                        tmpArray[1].ToLower().Contains("esd") && !global_var.bWin7)
                                    {
                                        tmpArray[1] = null;
                                        iCTL1153ECount++;
                                    }
                                    else if (sChipTypeName == "1153E" &&
                                             !newASMFWDict.ContainsKey(tmpArray[0]))
                                    {
                                        // The first version seen for a Name is kept. Later matches
                                        // for the same Name are skipped instead of throwing on a
                                        // duplicate key.
                                        newASMFWDict.Add(tmpArray[0], sFWVersion);
                                    }
                                }
                            }
                        }

                        if (tmpArray[1] != null)
                        {
                            // "(Locked)" replaces the drive letters for a locked disk, and
                            // AutoSelectExternalDrive compares against this exact text to pick the
                            // locked image.
                            if (isLock)
                            {
                                tmpArray[2] = "(Locked)";
                            }
                            else if (tmpArray[1] == "" || tmpArray[1] == null)
                            {
                                tmpArray[2] = "";
                            }
                            else
                            {
                                // Yields text such as " (E:)", or "" when WMI ties no partition
                                // entry to this disk.
                                tmpArray[2] = FindDiskLetter(tmpArray[0]);
                            }

                            if (isPWExpired)
                            {
                                tmpArray[3] = "PWExpired";
                            }
                            else
                            {
                                tmpArray[3] = "";
                            }

                            if (isNVMe)
                            {
                                tmpArray[4] = "NVMe";
                            }
                            else
                            {
                                tmpArray[4] = "";
                            }

                            tmpArray[5] = wmi_HD["Caption"].ToString();
                            tmpArray[6] = wmi_HD["SerialNumber"].ToString();

                            // Stored as bool.ToString, which gives "True" or "False", and
                            // AutoSelectExternalDrive parses it back with Convert.ToBoolean.
                            tmpArray[7] = needUpdateFW.ToString();


                            // Skips an entry that is identical in all eight slots to one already
                            // collected. Two entries that differ in any slot, such as the serial
                            // number, are both kept.
                            if (!newDiskList.Any(olditem => olditem.SequenceEqual(tmpArray)))
                            {
                                newDiskList.Add(tmpArray);
                            }

                            AppLog.LogCrash(tmpArray[1]);
                        }
                    }
                }
            };
            // Runs after DoWork, including when DoWork threw, and posts the refill to the
            // dispatcher. The posted lambda is async so it can await switchState without blocking
            // the UI thread.
            updateBw.RunWorkerCompleted += (s, de) =>
            {
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    // Swaps the scan results into the UI-bound collections in a single dispatcher
                    // step.
                    DiskList.Clear();
                    DiskList.AddRange(newDiskList);

                    ASMFWDict.Clear();
                    foreach (var itm in newASMFWDict) ASMFWDict[itm.Key] = itm.Value;

                    global_var.bSecurityBlockOTB = false;
                    
                    Win_Elite_App.Utilities.CheckProduct.checkUnLockDictItemHasRemove(DiskList);
                    

                    // List box items carry only the label and the Name. Other slots are read from
                    // DiskList by the selected index, so both lists must keep the same order.
                    DriveListBox.Items.Clear();
                    foreach (var itm in DiskList)
                        DriveListBox.Items.Add(new DiskDrive
                        {
                            str_Drive = itm[1],
                            driveName = itm[0]
                        });

                    // Always shows the first disk. The block below then steps right from index 0
                    // when a page was remembered.
                    AutoSelectExternalDrive();

                    // -1 means no page is remembered. Otherwise fDevicePage indexes
                    // global_var.DeviceDiskList, and that disk's Name is searched for in the new
                    // DiskList. For example, a disk remembered at index 3 and now found at index 1
                    // sets fDevicePage to 1, and Right is pressed once.
                    if (global_var.fDevicePage != -1)
                    {
                        var bPageFound = false;
                        for (var i = 0; i < DiskList.Count; i++)
                        {
                            if (DiskList[i][0] == global_var.DeviceDiskList[global_var.fDevicePage][0])
                            {
                                global_var.fDevicePage = i;
                                bPageFound = true;
                                break;
                            }
                        }

                        // When the name was not found, removes the count of dropped 1153E disks.
                        // Then presses Right that many times from index 0 to reach the page. For
                        // example, an unmatched index 3 with one drop gives two presses.
                        if (!bPageFound) global_var.fDevicePage -= iCTL1153ECount;
                        for (var j = 0; j < global_var.fDevicePage; j++) RightBtnFunc();
                        // Reset so the next reload stays on the first disk unless a page is
                        // remembered again.
                        global_var.fDevicePage = -1;
                        // Wait for Drive change's UI Setting Completed.
                        try
                        {
                            // A failure in switchState is only logged, so the opacity, enable and
                            // spinner steps below still run.
                            await switchState();
                        }
                        catch (Exception e)
                        {
                            AppLog.LogCrash("switchState: " + e);
                        }

                        mainGrid.Opacity = 1;
                        mainGrid.IsEnabled = true;
                        deviceRing.IsActive = false;
                    }

                    // Runs whether or not a page was restored, and ends the hidden state set at
                    // the start of LoadDriveList.
                    mainGrid.Visibility = Visibility.Visible;
                    deviceRing.IsActive = false;
                }));
            };
            updateBw.RunWorkerAsync();
        }

        /// <summary>
        /// Writes the path to the console without its first four characters, so
        /// "\\.\PHYSICALDRIVE3" prints as "PHYSICALDRIVE3". It then hands the part before the first
        /// space to GetNVMeSCSIIDtable, which fills devieInfoArray. NSInfoArray and smartInfoArray
        /// are not written here.
        /// </summary>
        private void getDriveID_NS_SmartTable(string fullPath, ref byte[] devieInfoArray, ref byte[] NSInfoArray,
            ref byte[] smartInfoArray)
        {
            Console.Write(fullPath.Substring(4, fullPath.Length - 4) + "\n");
            var strDevImgPath = fullPath.Split(' ')[0];

            var sel_dev = new NVME.NVMECmd();
            sel_dev.GetNVMeSCSIIDtable(strDevImgPath, ref devieInfoArray);
        }

        /// <summary>
        /// Returns a disk's display label, or null when the disk is not to be listed. The Caption
        /// passed as Name picks one of three paths: a SCSI path when bIsSCSIDevice accepts it, a
        /// path for captions containing "storejet" or accepted by isSM2320or2322Device, and null
        /// for all others. In a response buffer, mask 0x4 sets isLock, 0x2 sets the isLockSet field
        /// and 0x10 sets isPWExpired.
        /// </summary>
        private string GetDiskInfo(string DeviceID, ref bool isLock, string Name, ref bool isPWExpired, ref bool isNVMe,
            ref string str_model, ref bool isNeedUpdateFW)
        {
            // A 512-byte buffer filled by the SCSI identify call.
            var sBuf = new byte[0x200];
            isNVMe = false;

            if (bIsSCSIDevice(Name))
            {
                ATAapi.SCSI_GetDiskIDInfo(DeviceID, ref sBuf);
                // Builds the model text from bytes 54 to 93, swapping each pair. i runs 54, 56,
                // ..., 92, which is twenty steps, and each step appends sBuf[i + 1] and then
                // sBuf[i]. For example, 'S' at 54 and 'E' at 55 give "ES".
                for (var i = 54; i < 93; i += 2)
                    str_model = str_model + Convert.ToString((char) sBuf[i + 1]) + Convert.ToString((char) sBuf[i]);

                // Removes nulls and every space, so a model padded as "ESD 310C  " becomes
                // "ESD310C" before the substring tests below.
                str_model = str_model.Trim().Replace("\0", "").Replace(" ", "");

                if ((sBuf[256] & 0x4) > 0)
                    isLock = true;
                else
                    isLock = false;

                if ((sBuf[256] & 0x2) > 0)
                    isLockSet = true;
                else
                    isLockSet = false;
                if ((sBuf[256] & 0x10) > 0)
                    isPWExpired = true;
                else
                    isPWExpired = false;

                // Order matters: "esd" or "portable" is tested before "mts" or "mte", so a model
                // containing both kinds is still listed.
                if (str_model.ToLower().Contains("esd") || str_model.ToLower().Contains("portable")) return str_model;

                if (str_model.ToLower().Contains("mts") || str_model.ToLower().Contains("mte")) return null;

                // Any other SCSI model gets the eight characters of the Caption that start at
                // "storejet", in the Caption's own letter case.
                return Name.Substring(Name.ToLower().IndexOf("storejet"), 8);
            }

            if (Name != null)
                if (Name.ToLower().Contains("storejet") || isSM2320or2322Device(Name, DeviceID))
                {
                    // A Caption containing "ts-cm10g" does nothing here and reaches the final
                    // return null, so it is never listed.
                    if (Name.ToLower().Contains("ts-cm10g"))
                    {
                    }
                    else
                    {
                        ATAapi.SCSI_GetDiskIDInfo(DeviceID, ref sBuf);

                        // The firmware check runs only for these two models, on the raw buffer,
                        // before the model text is built.
                        if (Name.ToLower().Contains("esd310c") || Name.ToLower().Contains("esd380c"))
                        {
                            string strFw = "";
                            string strFwId = "";
                            // Reads six characters, swapped per pair. i = 0, 1 and 2 append bytes
                            // 47 then 46, 49 then 48, and 51 then 50. The first character becomes
                            // the ID and the next four the version.
                            for (var i = 0; i < 3; i++)
                                strFw = strFw + Encoding.Default.GetString(sBuf, 47 + i * 2 + 1 - 1, 1) +
                                        Encoding.Default.GetString(sBuf, 47 + i * 2 - 1, 1);
                           
                            strFwId = strFw.Substring(0, 1);
                            var strFwVer = strFw.Substring(1, 4);

                            
                            // Both comparisons are ordinal and ignore case. An ID that sorts
                            // before "W", such as "V", always sets the flag; an ID of "W" sets it
                            // only when the version sorts below "0629". For example, "W0562" gives
                            // r1 == 0 and "0562" < "0629", so the flag is set; "W0630" and "X0100"
                            // leave it as it was.
                            int r1=string.Compare(strFwId, "W", StringComparison.OrdinalIgnoreCase);
                            if (r1 < 0) isNeedUpdateFW = true;
                            // 380c W0562
                            if (string.Compare(strFwVer, "0629", StringComparison.OrdinalIgnoreCase) < 0 &&
                                r1 == 0) isNeedUpdateFW = true;

                            Console.Write(@"strFWVersion=" + strFw + "\n");
                            Console.Write(@"needUpdateFW=" + isNeedUpdateFW + "\n");
                        }

                        // Uses the same pair-swapped model extraction as the SCSI path.
                        for (var i = 54; i < 93; i += 2)
                            str_model = str_model + Convert.ToString((char) sBuf[i + 1]) +
                                        Convert.ToString((char) sBuf[i]);

                        str_model = str_model.Trim().Replace("\0", "").Replace(" ", "");

                        // Only models containing "esd" or "storejet" take their lock bits from
                        // byte 256 of this buffer. Any other model goes to the NVMe path below.
                        if (str_model.ToLower().Contains("esd") || str_model.ToLower().Contains("storejet"))
                        {
                            if ((sBuf[256] & 0x4) > 0)
                                isLock = true;
                            else
                                isLock = false;

                            if ((sBuf[256] & 0x2) > 0)
                                isLockSet = true;
                            else
                                isLockSet = false;
                            if ((sBuf[256] & 0x10) > 0)
                                isPWExpired = true;
                            else
                                isPWExpired = false;

                            // A model with "storejet" but none of "esd", "portable", "mts" or
                            // "mte" falls out of this block to the final return null.
                            if (str_model.ToLower().Contains("esd") || str_model.ToLower().Contains("portable"))
                                return str_model;

                            if (str_model.ToLower().Contains("mts") || str_model.ToLower().Contains("mte")) return null;
                        }
                        else
                        {
                            // On the NVMe path the model is rebuilt from the identify data that
                            // getDriveID_NS_SmartTable puts in NVMedriveInfo.
                            str_model = "";
                            getDriveID_NS_SmartTable(DeviceID, ref NVMedriveInfo, ref NVMeNSInfo, ref NVMeSMARTInfo);

                            // Copies bytes 24 to 63 in order, without the pair swap used on the
                            // SCSI paths. i runs 24, 26, ..., 62, and each step appends
                            // NVMedriveInfo[i] and then [i + 1].
                            for (var i = 24; i < 63; i += 2)
                                str_model = str_model + Convert.ToString((char) NVMedriveInfo[i]) +
                                            Convert.ToString((char) NVMedriveInfo[i + 1]);

                            str_model = str_model.Trim().Replace("\0", "").Replace(" ", "");

                            var nPath = DeviceID;
                            var sel_dev = new NVME.NVMECmd();
                            var ns = 0x00;
                            var bufferData = new byte[0x200];
                            var cdwArray = new byte[0x10];
                            var GP = new Common_Function();
                            // One handle serves both the firmware read and the vendor command, and
                            // it is closed on both of the exits below.
                            var Handle = GP.Create_Handle(nPath);
                            var atasmt = new ATAClass();
                            
                            var strASMFW_Drive = "";
                            var byRes = new byte[0x200];

                            atasmt.ReadASMFW_SCSI(Handle, ref byRes);
                            // The first six response bytes become twelve uppercase hex digits; for
                            // example, bytes 0x0A and 0xFF give "0AFF".
                            for (var i = 0; i < 6; i++) strASMFW_Drive += byRes[i].ToString("X2");

                            // A disk whose firmware reads as exactly this value has both lock
                            // flags cleared and is not listed.
                            if (strASMFW_Drive == "181206811000")
                            {
                                isLock = false;
                                isLockSet = false;
                                GP.closeHandle(Handle);
                                return null;
                            }

                            sel_dev.Nvme_Send_CommandVendor(Handle, ns, ref bufferData, ref cdwArray, ref ErrorCode);

                            GP.closeHandle(Handle);

                            // On this path the lock state comes from byte 9 of the vendor
                            // command's response, using the same masks as the SCSI buffer.
                            if ((bufferData[9] & 0x4) > 0)
                                isLock = true;
                            else
                                isLock = false;

                            if ((bufferData[9] & 0x2) > 0)
                                isLockSet = true;
                            else
                                isLockSet = false;
                            if ((bufferData[9] & 0x10) > 0)
                                isPWExpired = true;
                            else
                                isPWExpired = false;
                            // Only this path sets isNVMe, which gives the entry "NVMe" in slot 4.
                            isNVMe = true;
                            return str_model;
                        }
                    }
                }


            return null;
        }

        #region ASMedia Slot

        /// <summary>
        /// Finds the letters of the volumes on a physical disk by joining two WMI association
        /// classes: disk to partition, then partition to logical disk. The result is " (E:)", "
        /// (E:F:)" for two volumes, or " ()" when the disk matches but no volume does. It is ""
        /// when no partition entry names the disk or a matching Dependent lacks "DeviceID=".
        /// </summary>
        private string FindDiskLetter(string DeviceID)
        {
            var strDiskLetter = "";

            try
            {
                var partitionQuery = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_DiskDriveToDiskPartition");

                var logicalDiskQuery = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_LogicalDiskToPartition");

                var hardDisk = partitionQuery.Get();

                var Path_Array = logicalDiskQuery.Get();

                foreach (var wmi_HD in hardDisk)
                {
                    var partition_ant = "";

                    var partition_des = "";

                    if (wmi_HD["Antecedent"] != null)
                        partition_ant = wmi_HD["Antecedent"].ToString();

                    // Built as "Disk #N," from an ID such as "\\.\PHYSICALDRIVE2", which gives
                    // "Disk #2,". The trailing comma keeps disk 2 from matching "Disk #20,
                    // Partition #0".
                    partition_des = "Disk #" + DeviceID.ToUpper().Replace("\\\\.\\PHYSICALDRIVE", "") + ",";

                    // The Antecedent path ends with the quoted device ID. The text from
                    // "PHYSICALDRIVE" up to, but not including, the last character (the closing
                    // quote), such as "PHYSICALDRIVE2", is compared with the device ID minus its
                    // "\\.\" prefix.
                    var ant_intNum = partition_ant.IndexOf("PHYSICALDRIVE");

                    if (DeviceID.Substring(4) == partition_ant.Substring(ant_intNum, partition_ant.Length - ant_intNum - 1))
                    {
                        foreach (var Letter in Path_Array)
                        {
                            var path_ant = "";
                            if (Letter["Antecedent"] != null)
                                path_ant = Letter["Antecedent"] == null ? "No Detect" : Letter["Antecedent"].ToString();

                            if (path_ant.Contains(partition_des))
                            {
                                // ant_intNum is reused here to hold the position of "DeviceID=" in
                                // the Dependent path.
                                if (Letter["Dependent"] != null) ant_intNum = Letter["Dependent"].ToString().IndexOf("DeviceID=");

                                if (ant_intNum > 0)
                                {
                                    if (Letter["Dependent"] == null) continue;

                                    // Skips the ten characters of DeviceID=" and drops the closing
                                    // quote, so a Dependent ending in DeviceID="E:" yields "E:".
                                    // The letters of several volumes are appended one after
                                    // another.
                                    strDiskLetter = strDiskLetter +
                                                    Letter["Dependent"].ToString().Substring(ant_intNum + 10,
                                                        Letter["Dependent"].ToString().Length - ant_intNum - 11);
                                }
                                else
                                {
                                    return "";
                                }
                            }
                            else if (path_ant == "No Detect")
                            {
                                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation,
                                    @"/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_PleaseReinsert + " " + DeviceID);
                            }
                        }

                        strDiskLetter = " (" + strDiskLetter + ")";

                        return strDiskLetter;
                    }
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }

            return "";
        }

        /// <summary>
        /// Shows the first DiskList entry across the page, or switches to the no-device state when
        /// the list is empty. Slots [1] and [2] of that entry fill the label and letter text blocks
        /// of the main, lock and unlock views.
        /// </summary>
        private void AutoSelectExternalDrive()
        {
            if (DiskList.Count > 0)
            {
                ShowPageState((int)PageState.FirstState);
                selectedDiskIndex = 0;

                DriveListBox.SelectedIndex = selectedDiskIndex;
                BorderImgDisk.Visibility = Visibility.Visible;
                TBDiskLetter.Visibility = Visibility.Visible;
                TBDiskLabel.Visibility = Visibility.Visible;

                TBDiskLetter.Text = DiskList[selectedDiskIndex][2];
                TBDiskLabel.Text = DiskList[selectedDiskIndex][1];
                TBDiskLetter_LockPg.Text = TBDiskLetter.Text;
                tbDLetter.Text = TBDiskLetter.Text;
                tbDLabel.Text = TBDiskLabel.Text;
                TBDiskLetter_UnLockPg.Text = TBDiskLetter.Text;
                TBDiskLabel_LockPg.Text = TBDiskLabel.Text;
                TBDiskLabel_UnLockPg.Text = TBDiskLabel.Text;

                LeftButton.Visibility = Visibility.Hidden;
                RightButton.Visibility = Visibility.Hidden;

                //not device
                if (TBDiskLetter.Text == @"(Locked)")
                {
                    // The lock picture and the DeviceLock marker follow slot [2]. A model picture
                    // chosen below replaces the picture when the label names a known model.
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/disklock_png/ic_security_lockeddisk unselected.png",
                            UriKind.Relative));
                    DeviceLock.Visibility = Visibility.Visible;
                }
                else
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/disklock_png/ic_disklock_disk unselected.png",
                            UriKind.Relative));
                    DeviceLock.Visibility = Visibility.Hidden;
                }

                //Device
                var diskString = DiskList[selectedDiskIndex][1].ToLower();
                if (diskString.Contains("esd260c"))
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/device_png/img_Elite_ESD260C.png", UriKind.Relative));
                }
                else if (diskString.Contains("esd265c"))
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/device_png/img_Elite_ESD265C.png", UriKind.Relative));
                }
                else if (diskString.Contains("esd270c"))
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/device_png/img_Elite_ESD270C.png", UriKind.Relative));
                }
                else if (diskString.Contains("esd300c"))
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/device_png/img_Elite_ESD300C.png", UriKind.Relative));
                }
                else if (diskString.Contains("esd300p"))
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/device_png/img_Elite_ESD300P.png", UriKind.Relative));
                }
                else if (diskString.Contains("esd300s"))
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/device_png/img_Elite_ESD300S.png", UriKind.Relative));
                }
                else if (diskString.Contains("esd310c"))
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/device_png/img_Elite_ESD310C.png", UriKind.Relative));
                }
                else if (diskString.Contains("esd310p"))
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/device_png/img_Elite_ESD310P.png", UriKind.Relative));
                }
                else if (diskString.Contains("esd310s"))
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/device_png/img_Elite_ESD310S.png", UriKind.Relative));
                }
                else if (diskString.Contains("esd320a"))
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/device_png/img_Elite_ESD320A.png", UriKind.Relative));
                }
                else if (diskString.Contains("esd330c"))
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/device_png/img_Elite_ESD330C.png", UriKind.Relative));
                }
                else if (diskString.Contains("esd360c"))
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/device_png/img_Elite_ESD360C.png", UriKind.Relative));
                }
                else if (diskString.Contains("esd370c"))
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/device_png/img_Elite_ESD370C.png", UriKind.Relative));
                }
                else if (diskString.Contains("esd380c"))
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/device_png/img_Elite_ESD380C.png", UriKind.Relative));
                }
                else if (diskString.Contains("esd410c"))
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/device_png/img_Elite_ESD410C.png", UriKind.Relative));
                }
                else if (diskString.Contains("esd420c"))
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/device_png/img_Elite_ESD420C.png", UriKind.Relative));
                }
                else if (diskString.Contains("esd420g"))
                {
                    DiskImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Images/device_png/img_Elite_ESD420G.png", UriKind.Relative));
                }
                else
                {
                    DeviceLock.Visibility = Visibility.Hidden;
                }

                // selectedDiskIndex was just set to 0, so only the Right arrow is shown here, and
                // only when DiskList has two or more entries.
                if (DiskList.Count > 1)
                {
                    if (selectedDiskIndex != DiskList.Count - 1) RightButton.Visibility = Visibility.Visible;

                    if (selectedDiskIndex != 0) LeftButton.Visibility = Visibility.Visible;
                }

                // Slot [7] is "True" when GetDiskInfo found firmware that needs an update. The
                // disk picture is then disabled and the firmware-update panel is shown, with the
                // not-supported title on Win8 or Win11.
                if (Convert.ToBoolean(DiskList[selectedDiskIndex][7]))
                {
                    DiskImage.IsEnabled = false;
                    FirmwareUpdateGrid.Visibility = Visibility.Visible;
                    if (global_var.windowsOS.Contains(WhatEvent.OS_Win8) ||
                        global_var.windowsOS.Contains(WhatEvent.OS_Win11))
                    {
                        FirmwareUpdateNotSupportTitle.Visibility = Visibility.Visible;
                        FirmwareUpdateTitle.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        FirmwareUpdateNotSupportTitle.Visibility = Visibility.Hidden;
                        FirmwareUpdateTitle.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    DiskImage.IsEnabled = true;
                    FirmwareUpdateGrid.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                // An empty scan leaves the page in the no-device state, with the disk picture and
                // both labels hidden.
                ShowPageState((int)PageState.NoDeivceState);
                BorderImgDisk.Visibility = Visibility.Hidden;
                TBDiskLetter.Visibility = Visibility.Hidden;
                TBDiskLabel.Visibility = Visibility.Hidden;
            }
        }

        private void SelectDrive_Change(object sender, SelectionChangedEventArgs e)
        {
        }

        #endregion
    }
}
