/*
 * Reports whether a supported drive is attached, using WMI. It first reads the Model of every
 * Win32_DiskDrive and matches it against a set of name fragments. Only when no model was read at
 * all does it fall back to counting USB hubs whose DeviceID contains a fixed vendor and product ID
 * pair. Each matching model is also sent as an event through Gtracker.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.Windows;

namespace win_elite_csharp.Utilities
{
    public class CheckProduct
    {
        public static GoogleTracker Gtracker;

        public static bool CheckTranscendUSB()
        {
            Gtracker = new GoogleTracker("UA-XXXXXXXX-X");
            List<string> DrivesWithJet = new List<string>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"Select * from Win32_DiskDrive"))
            using (ManagementObjectCollection moCollection = searcher.Get())
            {
                foreach (ManagementBaseObject mo in moCollection)
                {
                    try
                    {
                        // A drive with a null Model throws here and is skipped, so one bad entry
                        // does not stop the scan.
                        DrivesWithJet.Add(mo["Model"].ToString());
                    }
                    catch (Exception )
                    {

                    }
                }
            }

            if (DrivesWithJet.Count > 0)
            {
                bool isStoreJet = false;
                foreach (string JetNext in DrivesWithJet)
                {
                    // Matching is case-insensitive substring search, and every matching model is
                    // reported, not just the first.
                    if (JetNext.ToLower().Contains("storejet") || 
                        JetNext.ToLower().Contains("jetflash") || 
                        JetNext.ToLower().Contains("esd") || 
                        JetNext.ToLower().Contains("jdg")||
                        JetNext.ToLower().Contains("jetdrive"))
                    {
                        Gtracker.trackEventAsync(Category.DeviceName, JetNext);
                        isStoreJet = true;
                    }
                }

                return isStoreJet;
            }
            else
            {
                // Reached only when the disk query returned no models. If models were read but
                // none matched, the result is already false and this check never runs.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"Select * from Win32_USBHub Where DeviceID Like '%VID_8564&PID_1000%'"))
                using (ManagementObjectCollection moCollection = searcher.Get())
                {
                    int DevCount = moCollection.Count; 
                    moCollection.Dispose();

                    if (DevCount > 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }
    }
}
