/*
 * Detects whether a listed storage product is attached. It matches WMI disk model names against
 * fixed substrings, then confirms each match with USB vendor/product ID pairs found in device
 * instance paths. CheckTranscendUSB drives the check: it gets a parent path for each candidate
 * from CheckTSPIDVID, either by walking the USB hub tree (Windows 7, 8, 8.1) or through
 * Win32_PnPEntity properties. It reports each confirmed model to two trackers and otherwise falls
 * back to scanning USB controller dependents. SetupAPI and DeviceIoControl helpers map disks to
 * device numbers and parent IDs, and other helpers find drive letters, prune a shared unlock-count
 * dictionary and format byte counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Management;
using System.Runtime.InteropServices;
using ATALibrary;
using System.Xml.Linq;
using static Win_Elite_App.Common.USB;

namespace Win_Elite_App.Utilities
{
    public class CheckProduct
    {
        /// <summary>
        /// Analytics trackers used to report confirmed device models; CheckTranscendUSB replaces
        /// both with new instances on every call.
        /// </summary>
        public static GoogleTracker Gtracker;
        public static GoogleTracker_GA4 GA4tracker;

        public static bool bTranscendUSB = false;
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, IntPtr lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr hDevice, int dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, Int32 Enumerator, IntPtr hwndParent, Int32 Flags);
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, IntPtr DeviceInfoData, ref Guid InterfaceClassGuid, Int32 MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData, ref SP_DEVICE_INTERFACE_DETAIL_DATA DeviceInterfaceDetailData, Int32 DeviceInterfaceDetailDataSize, ref Int32 RequiredSize, ref SP_DEVINFO_DATA DeviceInfoData);
        [DllImport("setupapi.dll")]
        private static extern int CM_Get_Parent(out IntPtr pdnDevInst, Int32 dnDevInst, Int32 ulFlags);
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        private static extern int CM_Get_Device_ID(IntPtr dnDevInst, IntPtr Buffer, int BufferLen, int ulFlags);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);
        private const int INVALID_HANDLE_VALUE = -1;
        private const int DIGCF_PRESENT = 0x00000002;
        private const int OPEN_EXISTING = 3;
        private const int DIGCF_DEVICEINTERFACE = 0x00000010;
        private const int IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x002D1080;
        /// <summary>
        /// Filled by IOCTL_STORAGE_GET_DEVICE_NUMBER; GetDeviceNumber combines DeviceType and
        /// DeviceNumber into one key and ignores PartitionNumber.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct STORAGE_DEVICE_NUMBER
        {
            public int DeviceType;
            public int DeviceNumber;
            public int PartitionNumber;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public Int32 cbSize;
            public Guid ClassGuid;
            public Int32 DevInst;
            public IntPtr Reserved;
        }
        private struct SP_DEVICE_INTERFACE_DATA
        {
            public Int32 cbSize;
            public Guid InterfaceClassGuid;
            public Int32 Flags;
            public IntPtr Reserved;
        }
        /// <summary>
        /// DevicePath is marshaled as an inline string of BUFFER_SIZE characters, so
        /// SetupDiGetDeviceInterfaceDetail writes the path straight into this struct; cbSize must
        /// hold the native header size, not the marshaled struct size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            public Int32 cbSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = BUFFER_SIZE)]
            public string DevicePath;
        }
        /// <summary>
        /// Disk device interface class GUID, used by FindPIDVID to enumerate present disk
        /// interfaces.
        /// </summary>
        private const string GUID_DEVINTERFACE_DISK = "53f56307-b6bf-11d0-94f2-00a0c91efb8b";
        private const int BUFFER_SIZE = 2048;


        /// <summary>
        /// Returns the models of disks whose lower-cased model contains one of the listed
        /// substrings, with no vendor/product ID check; the list lacks the extra substring
        /// CheckTranscendUSB accepts. Returns an empty list when nothing matches.
        /// </summary>
        public static List<string> GetTsDevice()
        {
            List<string> captionList = new List<string>();
            ManagementObjectCollection searcher;
            using (var mos = new ManagementObjectSearcher("Select * from Win32_DiskDrive"))
            {
                searcher = mos.Get() as ManagementObjectCollection;
            }

            foreach (ManagementObject drive in searcher)
            {
                try
                {
                    // A disk whose Model is null throws on ToString and is skipped by the empty
                    // catch, so one bad entry does not stop the scan.
                    captionList.Add(drive["Model"].ToString());
                }
                catch (Exception)
                {
                }
            }
            searcher.Dispose();
            List<string> TsList = new List<string>();
            if (captionList.Count > 0)
            {
                foreach (string cap in captionList)
                {
                    if (cap.ToLower().Contains("storejet") || cap.ToLower().Contains("jetflash") || cap.ToLower().Contains("esd") ||
                        cap.ToLower().Contains("jdg") || cap.ToLower().Contains("jetdrive"))
                    {
                        TsList.Add(cap);
                    }
                }
            }
            return TsList;
        }


        /// <summary>
        /// Returns true when a listed device is present. In the first pass, each disk whose model
        /// matches is confirmed through CheckTSPIDVID and reported to both trackers, and the loop
        /// continues so every confirmed drive is reported. Only if none is confirmed does the
        /// second pass search USB controller dependents for listed IDs; that pass returns true
        /// without sending any tracker event.
        /// </summary>
        public static bool CheckTranscendUSB()
        {
            Gtracker = new GoogleTracker("UA-XXXXXXXX-X");
            GA4tracker = new GoogleTracker_GA4();
            List<string> captionList = new List<string>();
            List<string> physicalDrive = new List<string>();
            List<string> capVIDPID = new List<string>();
            ManagementObjectCollection searcher;
            using (var mos = new ManagementObjectSearcher("Select * from Win32_DiskDrive"))
            {
                searcher = mos.Get() as ManagementObjectCollection;
            }

            foreach (ManagementObject drive in searcher)
            {
                try
                {
                    // The three lists are filled together so index i refers to the same disk in
                    // each; the Caption is what CheckTSPIDVID compares against friendly names.
                    captionList.Add(drive["Model"].ToString());
                    physicalDrive.Add(drive["Caption"].ToString());
                    capVIDPID.Add(drive["Name"].ToString());
                }
                catch (Exception)
                {
                }
            }
            searcher.Dispose();
            bool bFlag = false;
            if (captionList.Count > 0)
            {
                int i = 0;
                foreach (string cap in captionList)
                {
                    if (cap.ToLower().Contains("storejet") || cap.ToLower().Contains("jetflash") || cap.ToLower().Contains("esd") ||
                        cap.ToLower().Contains("jdg") || cap.ToLower().Contains("jetdrive") || cap.ToLower().Contains("cm10g"))
                    {
                        string _parentPath = string.Empty;
                        if (CheckTSPIDVID(physicalDrive[i], capVIDPID[i], ref _parentPath))
                        {
                            // Each confirmed model is sent both as a classic event and as a GA4
                            // event whose single parameter carries the model string.
                            Gtracker.trackEventAsync(Category.DeviceName, cap, null, null);

                            Dictionary<string, string> GAparameters = new Dictionary<string, string>();
                            GAparameters.Add(EventParameter.Value, cap);
                            GA4tracker.trackEventAsync(EventName.DeviceName, ref GAparameters, null);

                            bFlag = true;
                        }
                    }
                    i++;

                }
            }
            if (bFlag)
                return bFlag;

            ManagementObjectCollection usbdevices;
            using (var mos = new ManagementObjectSearcher("Select Dependent from Win32_USBControllerDevice"))
            {
                usbdevices = mos.Get();
            }
            List<string> capList = new List<string>();
            foreach (ManagementObject usbdevice in usbdevices)
            {
                try
                {
                    // Dependent is a WMI object path whose device ID embeds the USB IDs; these
                    // Contains checks are case-sensitive, unlike the lower-cased model match
                    // above.
                    string caption = usbdevice["Dependent"].ToString();
                    if (caption.Contains("VID_8564&PID_1000") || caption.Contains("VID_2174&PID_2000") || caption.Contains("VID_174C&PID_2000") || caption.Contains("VEN_SMI&PROD_USB_DISK"))
                    {
                        capList.Add(caption);
                    }
                }
                catch (Exception)
                {
                }
            }
            usbdevices.Dispose();
            // Check product vid and pid
            if (capList.Count > 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true if a listed VID/PID pair appears in the checked instance path and passes
        /// that path back through parentPath. On Windows 7, 8 and 8.1 it returns true at the first
        /// connected USB device that matches, regardless of captionName. Otherwise it uses the
        /// parent of the PnP entity whose friendly name equals captionName.
        /// </summary>
        public static bool CheckTSPIDVID(string captionName, string physicalDrive, ref string parentPath)
        {
            if (global_var.windowsOS.Contains(WhatEvent.OS_Win7) || global_var.windowsOS.Contains(WhatEvent.OS_Win8) || global_var.windowsOS.Contains(WhatEvent.OS_Win81))
            {
                List<USBDevice> USBDevices = GetConnectedDevices();
                foreach (USBDevice device in USBDevices)
                {
                    // parentPath is overwritten for each device, so if nothing matches it ends
                    // holding the last device's InstanceID, which the shared check below tests
                    // again.
                    parentPath = device.InstanceID;
                    if (parentPath.Contains("VID_8564&PID_1000") || parentPath.Contains("VID_8564&PID_7000")
                        || parentPath.Contains("VID_2174&PID_2000") || parentPath.Contains("VID_2174&PID_2100") || parentPath.Contains("VID_174C&PID_2000")
                        || parentPath.Contains("VID_174C&PID_5106") || parentPath.Contains("VID_152D&PID_2509") || parentPath.Contains("VID_2174&PID_7010"))
                    {
                        return true;
                    }
                }
            }
            else
                parentPath = GetPIDVIDPath(captionName);

            // Check product vid and pid
            if (parentPath.Contains("VID_8564&PID_1000") || parentPath.Contains("VID_8564&PID_7000")
                || parentPath.Contains("VID_2174&PID_2000") || parentPath.Contains("VID_2174&PID_2100") || parentPath.Contains("VID_174C&PID_2000")
                || parentPath.Contains("VID_174C&PID_5106") || parentPath.Contains("VID_152D&PID_2509") || parentPath.Contains("VID_2174&PID_7010"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads FriendlyName and Parent for every Win32_PnPEntity through GetDeviceProperties;
        /// props[0] and props[1] follow the order of devicePropEntry. It stops at the first entity
        /// whose friendly name equals captionName exactly and returns its parent's instance ID, or
        /// an empty string when none matches.
        /// </summary>
        public static string GetPIDVIDPath(string captionName)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");
            string _parentPath = String.Empty;
            foreach (ManagementObject device in searcher.Get())
            {
                var devicePropEntry = new[] { "DEVPKEY_Device_FriendlyName", "DEVPKEY_Device_Parent" };
                var invokeArgs = new object[] { devicePropEntry, null };
                device.InvokeMethod("GetDeviceProperties", invokeArgs);
                var props = (ManagementBaseObject[])invokeArgs[1];
                string _caption = props[0].Properties.OfType<PropertyData>().FirstOrDefault(p => p.Name == "Data")?.Value.ToString();
                if (_caption != null)
                {
                    if (_caption == captionName)
                    {
                        _parentPath =
                            props[1].Properties.OfType<PropertyData>().FirstOrDefault(p => p.Name == "Data")?.Value.ToString();
                        break;
                    }
                }
            }
            return _parentPath;
        }
        /// <summary>
        /// Collects every device below each host controller's root hub, in the order ListHub visits
        /// them.
        /// </summary>
        private static List<USBDevice> GetConnectedDevices()
        {
            List<USBDevice> devs = new List<USBDevice>();
            List<USBController> hosts = GetHostControllers();
            foreach (USBController host in hosts)
            {
                USBHub Hub = host.GetRootHub();
                ListHub(Hub, devs);
            }
            return devs;
        }
        /// <summary>
        /// Depth-first: a port holding a hub is recursed into before the next port, a port with a
        /// device adds it, an empty port is skipped.
        /// </summary>
        private static void ListHub(USBHub Hub, List<USBDevice> DevList)
        {
            List<USBPort> Ports = Hub.GetPorts();
            foreach (USBPort port in Ports)
            {
                if (port.IsHub)
                {
                    ListHub(port.GetHub(), DevList);
                    continue;
                }
                else if (port.IsDeviceConnected)
                    DevList.Add(port.GetDevice());
            }
        }
        /// <summary>
        /// Returns (DeviceType &lt;&lt; 8) + DeviceNumber as a comparable key, e.g. DeviceType 7
        /// and DeviceNumber 2 give 7*256+2 = 1794; returns -1 if the path cannot be opened or the
        /// IOCTL fails.
        /// </summary>
        private static int GetDeviceNumber(string DevicePath)
        {
            int DevNumber = -1;
            IntPtr hDevice = CreateFile(DevicePath.TrimEnd('\\'), 0, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);

            if (hDevice.ToInt32() != INVALID_HANDLE_VALUE)
            {
                int Bytes;

                var sdn = new STORAGE_DEVICE_NUMBER();
                var size = Marshal.SizeOf(sdn);
                IntPtr ptrAllocated = Marshal.AllocHGlobal(size);

                bool bResult = DeviceIoControl(hDevice, IOCTL_STORAGE_GET_DEVICE_NUMBER, IntPtr.Zero, 0, ptrAllocated,
                size, out Bytes, IntPtr.Zero);
                if (bResult)
                {
                    sdn = (STORAGE_DEVICE_NUMBER)Marshal.PtrToStructure(ptrAllocated,
                    typeof(STORAGE_DEVICE_NUMBER));
                    DevNumber = (sdn.DeviceType << 8) + sdn.DeviceNumber;
                }
                // The buffer and the handle are released whether or not the IOCTL succeeded.
                Marshal.FreeHGlobal(ptrAllocated);
                CloseHandle(hDevice);
            }
            return DevNumber;
        }
        /// <summary>
        /// Maps a physical drive DeviceID to a drive letter by joining two WMI associations, disk
        /// to partition and then partition to logical disk; any exception or missing link yields an
        /// empty string.
        /// </summary>
        private static string FindDriveLetter(string DeviceID)
        {
            try
            {
                // Get partition and drive letter tables - to find associations we'll need
                ManagementObjectSearcher searcher1 = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_DiskDriveToDiskPartition");
                ManagementObjectSearcher searcher2 = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_LogicalDiskToPartition");
                ManagementObjectCollection collection1 = searcher1.Get();
                ManagementObjectCollection collection2 = searcher2.Get();

                // Partitions
                // ----------
                // (note Antecedant is a PHYSICALDRIVE and Dependant is a PARITION)
                foreach (ManagementObject controller1 in collection1)
                {
                    string Antecedent = controller1["Antecedent"].ToString();
                    string Dependent = (controller1["Dependent"] == null) ? "null" : controller1["Dependent"].ToString();
                    int driveIndex = Antecedent.IndexOf("PHYSICALDRIVE");
                    // Both sides reduce to PHYSICALDRIVEn: \\.\PHYSICALDRIVE1 loses its first four
                    // characters, and the Antecedent path is cut from PHYSICALDRIVE up to but
                    // excluding its closing quote.
                    if (DeviceID.Substring(4) == Antecedent.Substring(driveIndex, Antecedent.Length - driveIndex - 1))
                    {
                        // Drive Letters
                        // -------------
                        // (note Antecedant is an INDEX to PARITION, Dependant is a DRIVELETTER C:, D:, etc...)
                        foreach (ManagementObject controller2 in collection2)
                        {
                            string Antecedent1 = (controller2["Antecedent"] == null) ? "No Detect" : controller2["Antecedent"].ToString();
                            if (Dependent == Antecedent1)
                            {
                                // For a Dependent ending in DeviceID="E:", N+10 skips the ten
                                // characters of DeviceID=" and the length drops the closing quote,
                                // returning E:.
                                int N = controller2["Dependent"].ToString().IndexOf("DeviceID=");
                                if (N > 0)
                                {
                                    return controller2["Dependent"].ToString().Substring(N + 10, (controller2["Dependent"].ToString().Length - N - 11));
                                }
                                else
                                {
                                    return "";
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return "";
        }
        /// <summary>
        /// Enumerates present disk interfaces and returns the instance ID of the parent of the one
        /// whose GetDeviceNumber key equals driveNumber. Returns an empty string when none matches
        /// or the device list cannot be obtained. The list is destroyed before returning, including
        /// after a match.
        /// </summary>
        private static string FindPIDVID(int driveNumber)
        {
            string usbString = "";
            Guid WMI_DiskGuid = new Guid(GUID_DEVINTERFACE_DISK);
            IntPtr hDevInfo = SetupDiGetClassDevs(ref WMI_DiskGuid, 0, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            if (hDevInfo.ToInt32() != INVALID_HANDLE_VALUE)
            {
                //Get Device Interface Details

                bool Success = true;
                int iDevice = 0;
                // The loop ends when SetupDiEnumDeviceInterfaces fails once iDevice passes the
                // last interface.
                while (Success)
                {
                    var deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();
                    deviceInterfaceData.cbSize = Marshal.SizeOf(deviceInterfaceData);
                    Success = SetupDiEnumDeviceInterfaces(hDevInfo, IntPtr.Zero, ref WMI_DiskGuid, iDevice, ref deviceInterfaceData);
                    if (Success)
                    {
                        SP_DEVINFO_DATA da = new SP_DEVINFO_DATA();
                        da.cbSize = Marshal.SizeOf(da);
                        var deviceInterfaceDetailData = new SP_DEVICE_INTERFACE_DETAIL_DATA();
                        // cbSize is the native fixed-header size: 4 plus one character on 32-bit
                        // builds, and 8 on 64-bit builds because of alignment.
                        deviceInterfaceDetailData.cbSize = (IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8;

                        Int32 nRequiredSize = 0;
                        Int32 nBytes = BUFFER_SIZE;
                        if (SetupDiGetDeviceInterfaceDetail(hDevInfo, ref deviceInterfaceData, ref deviceInterfaceDetailData, nBytes, ref nRequiredSize, ref da))
                        {
                            int devN = GetDeviceNumber(deviceInterfaceDetailData.DevicePath);
                            if (devN == driveNumber)
                            {
                                IntPtr ptrPP;
                                // The disk's parent devnode is the device whose ID carries
                                // vendor/product IDs; its ID is read into a BUFFER_SIZE-byte block
                                // freed after copying.
                                CM_Get_Parent(out ptrPP, da.DevInst, 0);
                                IntPtr ptrPD = Marshal.AllocHGlobal(nBytes);
                                CM_Get_Device_ID(ptrPP, ptrPD, nBytes, 0);
                                usbString = Marshal.PtrToStringAuto(ptrPD);
                                Marshal.FreeHGlobal(ptrPD);
                                break;
                            }
                        }
                        iDevice++;
                    }
                }
                SetupDiDestroyDeviceInfoList(hDevInfo);
            }
            return usbString;
        }

        /// <summary>
        /// Removes from global_var.unLockCountDict every key not equal to element 6 of some entry
        /// in disks, so with an empty list all keys go. Keys are copied first because removing
        /// while enumerating a Dictionary's Keys throws. Each array needs at least seven elements.
        /// </summary>
        public static void checkUnLockDictItemHasRemove(List<string[]> disks)
        {
            if (global_var.unLockCountDict.Count != 0)
            {
                List<String> keyInDictNoUnLockList = new List<string>(global_var.unLockCountDict.Keys);
                foreach (string key in keyInDictNoUnLockList)
                {
                    bool bHaveKey = false;
                    foreach (string[] phyDrive in disks)
                    {
                        if (key == phyDrive[6])
                        {
                            bHaveKey = true;
                            break;
                        }
                    }
                    if (!bHaveKey)
                    {
                        global_var.unLockCountDict.Remove(key);
                    }
                }
            }
        }



        /// <summary>
        /// Formats a byte count with one decimal in the largest 1024-based unit reached, using the
        /// current culture: 1610612736 gives 1.5 GB, 2048 gives 2.0 KB, 500 gives 500.0 Byte. The
        /// first test means bt &gt;= 1024^4.
        /// </summary>
        public static string transferUnit(double bt)
        {
            if (bt / 1024.0 >= 1024 * 1024 * 1024)
            {
                return (bt / 1024.0 / 1024 / 1024 / 1024).ToString("F1") + " TB";
            }
            else if (bt >= 1024 * 1024 * 1024)
            {
                return (bt / 1024.0 / 1024 / 1024).ToString("F1") + " GB";
            }
            else if (bt >= 1024 * 1024)
            {
                return (bt / 1024.0 / 1024).ToString("F1") + " MB";
            }
            else if (bt >= 1024)
            {
                return (bt / 1024.0).ToString("F1") + " KB";
            }
            return bt.ToString("F1") + " Byte";
        }
    }
}
