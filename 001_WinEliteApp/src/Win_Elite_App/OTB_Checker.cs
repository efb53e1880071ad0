namespace Win_Elite_App
{
    /// <summary>
    /// The one-touch-backup button and the USB bridge probes (SMI, JMicron and ASMedia chips).
    /// This is a plain stand-in for the device: no code in this repository describes the bridge
    /// chips' vendor commands, so it finds no bridge, no chip and no button press.
    /// </summary>
    public class OTB_Checker
    {
        public class USBDevExp
        {
            public byte m_ucPhysicalAddress;
            public byte m_ucChipType;
        }

        public class USBDevListExp
        {
            public int DevNums;
            public USBDevExp[] Devs = new USBDevExp[0];
        }

        public void ScanSMIOTB()
        {
        }

        public USBDevListExp ScanUSB()
        {
            return new USBDevListExp();
        }

        public bool GetSMIOTBStatus(ref int status)
        {
            return false;
        }

        public bool GetJMOTB()
        {
            return false;
        }

        public bool GetOTB()
        {
            return false;
        }

        public static bool GetChip(short physicalAddress, ref string chipName, ref string fwVersion)
        {
            return false;
        }
    }
}
