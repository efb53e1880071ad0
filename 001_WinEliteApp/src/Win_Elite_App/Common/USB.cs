using System.Collections.Generic;
using System.Management;

namespace Win_Elite_App.Common
{
    /// <summary>
    /// The USB devices of this machine, by host controller, read from WMI: a controller's root
    /// hub lists as ports the devices that Windows attaches to that controller
    /// (Win32_USBControllerDevice). A hub found there is a port with IsHub set; the devices
    /// behind it are already listed on the controller, so its own port list is empty.
    /// </summary>
    public static class USB
    {
        public class USBController
        {
            internal string DeviceID;

            public USBHub GetRootHub()
            {
                USBHub hub = new USBHub();
                string query = "ASSOCIATORS OF {Win32_USBController.DeviceID='" + DeviceID.Replace("\\", "\\\\") + "'} WHERE AssocClass = Win32_USBControllerDevice";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject device in searcher.Get())
                    {
                        string id = (device["PNPDeviceID"] ?? "").ToString();
                        bool isHub = id.Contains("ROOT_HUB") || (device["Service"] ?? "").ToString().ToUpper().Contains("HUB");
                        hub.Ports.Add(new USBPort { InstanceID = id, IsHub = isHub });
                    }
                }
                return hub;
            }
        }

        public class USBHub
        {
            internal List<USBPort> Ports = new List<USBPort>();

            public List<USBPort> GetPorts()
            {
                return Ports;
            }
        }

        public class USBPort
        {
            internal string InstanceID;
            public bool IsHub;

            public bool IsDeviceConnected
            {
                get { return !string.IsNullOrEmpty(InstanceID); }
            }

            public USBHub GetHub()
            {
                return new USBHub();
            }

            public USBDevice GetDevice()
            {
                return new USBDevice { InstanceID = InstanceID };
            }
        }

        public class USBDevice
        {
            public string InstanceID;
        }

        public static List<USBController> GetHostControllers()
        {
            List<USBController> controllers = new List<USBController>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT DeviceID FROM Win32_USBController"))
            {
                foreach (ManagementObject controller in searcher.Get())
                {
                    controllers.Add(new USBController { DeviceID = controller["DeviceID"].ToString() });
                }
            }
            return controllers;
        }
    }
}
