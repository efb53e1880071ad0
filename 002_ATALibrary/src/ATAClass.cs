using System;
using System.Runtime.InteropServices;

namespace ATALibrary
{
    /// <summary>
    /// Raw device access for the disk APIs: opens and closes device handles and sends SCSI
    /// commands (ATA commands wrapped in SAT ATA PASS-THROUGH(16), and bridge vendor commands)
    /// through IOCTL_SCSI_PASS_THROUGH. Every command method returns false, without calling
    /// into Windows, when the handle is zero or -1, and returns false instead of throwing when
    /// the Windows call itself fails or cannot be made.
    /// </summary>
    public class ATAClass
    {
        public enum EFileAccess : uint
        {
            GenericAll = 0x10000000
        }

        [Flags]
        public enum EFileShare : uint
        {
            Read = 0x00000001,
            Write = 0x00000002
        }

        public enum ECreationDisposition : uint
        {
            OpenExisting = 3
        }

        [Flags]
        public enum EFileAttributes : uint
        {
            NoBuffering = 0x20000000,
            RandomAccess = 0x10000000
        }

        // Values of the DataIn field of SCSI_PASS_THROUGH (ntddscsi.h).
        public const int SCSI_IOCTL_DATA_OUT = 0;
        public const int SCSI_IOCTL_DATA_IN = 1;

        // Transfer length of the password commands and the CDBs that carry them. A subclass may
        // replace them in its constructor (a bridge with its own vendor commands); the unlock and
        // disable methods below always send these fields.
        protected int dataLength;
        protected byte[] cdb_setPW = new byte[16];
        protected byte[] cdb_unlock = new byte[16];
        protected byte[] cdb_disablePW = new byte[16];

        // CTL_CODE(IOCTL_SCSI_BASE, 0x0401, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS)
        private const int IOCTL_SCSI_PASS_THROUGH = 0x0004D004;
        private const int SENSE_LENGTH = 32;
        private const uint TIMEOUT_SECONDS = 30;

        [StructLayout(LayoutKind.Sequential)]
        private struct SCSI_PASS_THROUGH
        {
            public ushort Length;
            public byte ScsiStatus;
            public byte PathId;
            public byte TargetId;
            public byte Lun;
            public byte CdbLength;
            public byte SenseInfoLength;
            public byte DataIn;
            public uint DataTransferLength;
            public uint TimeOutValue;
            public UIntPtr DataBufferOffset;
            public uint SenseInfoOffset;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] Cdb;
        }

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr NativeCreateFile(string lpFileName, EFileAccess dwDesiredAccess, EFileShare dwShareMode, IntPtr lpSecurityAttributes, ECreationDisposition dwCreationDisposition, EFileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool NativeCloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr hDevice, int dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// Fills the password CDBs with the standard ATA security commands in SAT ATA
        /// PASS-THROUGH(16): PIO data-out of one 512-byte block, the block that ATAapi builds.
        /// </summary>
        public ATAClass()
        {
            dataLength = 512;
            SetAtaPassThroughOut(cdb_setPW, 0xF1);    // SECURITY SET PASSWORD
            SetAtaPassThroughOut(cdb_unlock, 0xF2);   // SECURITY UNLOCK
            SetAtaPassThroughOut(cdb_disablePW, 0xF6); // SECURITY DISABLE PASSWORD
        }

        /// <summary>
        /// kernel32 CreateFile. Returns -1 (INVALID_HANDLE_VALUE) when the device cannot be opened,
        /// and also when Windows cannot be called at all, so a caller's retry loop ends.
        /// </summary>
        public static IntPtr CreateFile(string lpFileName, EFileAccess dwDesiredAccess, EFileShare dwShareMode, IntPtr lpSecurityAttributes, ECreationDisposition dwCreationDisposition, EFileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile)
        {
            try
            {
                return NativeCreateFile(lpFileName, dwDesiredAccess, dwShareMode, lpSecurityAttributes, dwCreationDisposition, dwFlagsAndAttributes, hTemplateFile);
            }
            catch (Exception)
            {
                return new IntPtr(-1);
            }
        }

        /// <summary>
        /// kernel32 CloseHandle. A zero or -1 handle returns false without calling Windows.
        /// </summary>
        public static bool CloseHandle(IntPtr hObject)
        {
            if (hObject == IntPtr.Zero || hObject == new IntPtr(-1))
            {
                return false;
            }

            try
            {
                return NativeCloseHandle(hObject);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// ATA IDENTIFY DEVICE (ECh) through SAT ATA PASS-THROUGH(16): 512 bytes in. The model is
        /// words 27-46 (each word high byte first) and the security status is word 128.
        /// </summary>
        public static bool ReadID_SCSI(IntPtr handle, ref byte[] data)
        {
            byte[] cdb = new byte[16];
            SetAtaPassThroughIn(cdb, 0xEC);
            return SCSICommand(handle, 16, cdb, 512, ref data, SCSI_IOCTL_DATA_IN);
        }

        /// <summary>
        /// NVMe Identify Controller (admin opcode 06h, CNS 01h), 4096 bytes in, through the
        /// vendor NVMe pass-through command of the USB bridge this method is named for. The
        /// model number is bytes 24-63 of the returned data.
        /// No code in this repository gives the command bytes. The layout used here is the
        /// bridge's vendor SCSI command E4h as open-source disk tools document it: byte 0 E4h,
        /// bytes 1-2 the data length (little endian), byte 3 the NVMe admin opcode, byte 4 the
        /// low byte of CDW10 (the CNS). Another device rejects the unknown opcode and the method
        /// returns false.
        /// </summary>
        public static bool ReadID_SCSINVMeRealtek(IntPtr handle, ref byte[] data)
        {
            const int length = 4096;
            byte[] cdb = new byte[16];
            cdb[0] = 0xE4;
            cdb[1] = (byte)(length & 0xFF);
            cdb[2] = (byte)((length >> 8) & 0xFF);
            cdb[3] = 0x06;  // NVMe admin Identify
            cdb[4] = 0x01;  // CNS 01h: Identify Controller
            return SCSICommand(handle, 16, cdb, length, ref data, SCSI_IOCTL_DATA_IN);
        }

        /// <summary>
        /// Sends one SCSI command through IOCTL_SCSI_PASS_THROUGH with a 32-byte sense buffer.
        /// direction is SCSI_IOCTL_DATA_IN or SCSI_IOCTL_DATA_OUT. For data out, data must hold at
        /// least dataLength bytes; for data in, a missing or shorter array is grown to dataLength
        /// and the bytes read are copied into it. Returns true only when Windows accepted the
        /// request and the device answered with GOOD status.
        /// </summary>
        public static bool SCSICommand(IntPtr handle, int cdbLength, byte[] cdb, int dataLength, ref byte[] data, int direction)
        {
            if (handle == IntPtr.Zero || handle == new IntPtr(-1))
            {
                return false;
            }
            if (cdb == null || cdbLength < 1 || cdbLength > 16 || cdb.Length < cdbLength || dataLength < 0)
            {
                return false;
            }
            if (direction != SCSI_IOCTL_DATA_IN && direction != SCSI_IOCTL_DATA_OUT)
            {
                return false;
            }
            if (direction == SCSI_IOCTL_DATA_OUT && dataLength > 0 && (data == null || data.Length < dataLength))
            {
                // Never pad a password block with zeros: send only what the caller built.
                return false;
            }

            IntPtr buffer = IntPtr.Zero;
            try
            {
                int headerLength = Marshal.SizeOf(typeof(SCSI_PASS_THROUGH));
                int senseOffset = (headerLength + 7) & ~7;
                int dataOffset = (senseOffset + SENSE_LENGTH + 7) & ~7;
                int totalLength = dataOffset + dataLength;

                SCSI_PASS_THROUGH spt = new SCSI_PASS_THROUGH();
                spt.Length = (ushort)headerLength;
                spt.CdbLength = (byte)cdbLength;
                spt.SenseInfoLength = SENSE_LENGTH;
                spt.DataIn = (byte)direction;
                spt.DataTransferLength = (uint)dataLength;
                spt.TimeOutValue = TIMEOUT_SECONDS;
                spt.DataBufferOffset = new UIntPtr((uint)dataOffset);
                spt.SenseInfoOffset = (uint)senseOffset;
                spt.Cdb = new byte[16];
                Array.Copy(cdb, spt.Cdb, cdbLength);

                buffer = Marshal.AllocHGlobal(totalLength);
                Marshal.Copy(new byte[totalLength], 0, buffer, totalLength);
                Marshal.StructureToPtr(spt, buffer, false);
                if (direction == SCSI_IOCTL_DATA_OUT && dataLength > 0)
                {
                    Marshal.Copy(data, 0, IntPtr.Add(buffer, dataOffset), dataLength);
                }

                int returned;
                if (!DeviceIoControl(handle, IOCTL_SCSI_PASS_THROUGH, buffer, totalLength, buffer, totalLength, out returned, IntPtr.Zero))
                {
                    return false;
                }

                SCSI_PASS_THROUGH result = (SCSI_PASS_THROUGH)Marshal.PtrToStructure(buffer, typeof(SCSI_PASS_THROUGH));
                if (result.ScsiStatus != 0)
                {
                    return false;
                }

                if (direction == SCSI_IOCTL_DATA_IN && dataLength > 0)
                {
                    if (data == null)
                    {
                        data = new byte[dataLength];
                    }
                    else if (data.Length < dataLength)
                    {
                        Array.Resize(ref data, dataLength);
                    }
                    Marshal.Copy(IntPtr.Add(buffer, dataOffset), data, 0, dataLength);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        /// <summary>
        /// ATA SMART READ DATA (B0h, feature D0h, LBA mid 4Fh, LBA high C2h) through SAT ATA
        /// PASS-THROUGH(16): 512 bytes in.
        /// </summary>
        public bool ReadSMART_SCSI(IntPtr handle, ref byte[] data)
        {
            byte[] cdb = new byte[16];
            SetAtaPassThroughIn(cdb, 0xB0);
            cdb[4] = 0xD0;   // FEATURES: SMART READ DATA
            cdb[10] = 0x4F;  // LBA mid
            cdb[12] = 0xC2;  // LBA high
            return SCSICommand(handle, 16, cdb, 512, ref data, SCSI_IOCTL_DATA_IN);
        }

        /// <summary>
        /// Sends cdb_setPW with dataLength bytes out (by default ATA SECURITY SET PASSWORD with
        /// the 512-byte block).
        /// </summary>
        public bool SetPassword_STD(IntPtr handle, ref byte[] data)
        {
            return SCSICommand(handle, 16, cdb_setPW, dataLength, ref data, SCSI_IOCTL_DATA_OUT);
        }

        /// <summary>
        /// Sends cdb_unlock with dataLength bytes out (by default ATA SECURITY UNLOCK with the
        /// 512-byte block).
        /// </summary>
        public bool UnlockPassword_STD(IntPtr handle, ref byte[] data)
        {
            return SCSICommand(handle, 16, cdb_unlock, dataLength, ref data, SCSI_IOCTL_DATA_OUT);
        }

        /// <summary>
        /// Sends cdb_disablePW with dataLength bytes out (by default ATA SECURITY DISABLE
        /// PASSWORD with the 512-byte block).
        /// </summary>
        public bool DisablePassword_STD(IntPtr handle, ref byte[] data)
        {
            return SCSICommand(handle, 16, cdb_disablePW, dataLength, ref data, SCSI_IOCTL_DATA_OUT);
        }

        /// <summary>
        /// Reads the USB bridge's firmware data, 512 bytes in; callers read the first six bytes
        /// as the bridge firmware version (date and build, e.g. 18 12 06 81 10 00).
        /// No code in this repository gives the bridge's command for this. This sends a
        /// vendor-defined read that every SCSI device must treat as read-only: INQUIRY with
        /// EVPD set for the vendor-specific VPD page C0h, and copies the page contents (after
        /// the 4-byte page header) to the start of data. A device without that page answers
        /// ILLEGAL REQUEST and the method returns false with data unchanged.
        /// </summary>
        public bool ReadASMFW_SCSI(IntPtr handle, ref byte[] data)
        {
            const int length = 512;
            byte[] cdb = new byte[6];
            cdb[0] = 0x12;                          // INQUIRY
            cdb[1] = 0x01;                          // EVPD
            cdb[2] = 0xC0;                          // vendor-specific VPD page
            cdb[3] = (byte)((length >> 8) & 0xFF);  // allocation length
            cdb[4] = (byte)(length & 0xFF);

            byte[] page = new byte[length];
            if (!SCSICommand(handle, 6, cdb, length, ref page, SCSI_IOCTL_DATA_IN))
            {
                return false;
            }

            if (data == null || data.Length < length)
            {
                Array.Resize(ref data, length);
            }
            Array.Clear(data, 0, length);
            Array.Copy(page, 4, data, 0, length - 4);
            return true;
        }

        /// <summary>
        /// SAT ATA PASS-THROUGH(16), PIO data-in of one 512-byte block.
        /// </summary>
        private static void SetAtaPassThroughIn(byte[] cdb, byte command)
        {
            Array.Clear(cdb, 0, cdb.Length);
            cdb[0] = 0x85;     // ATA PASS-THROUGH(16)
            cdb[1] = 4 << 1;   // PROTOCOL 4: PIO data-in
            cdb[2] = 0x0E;     // T_DIR from device, BYTE_BLOCK, T_LENGTH in SECTOR COUNT
            cdb[6] = 0x01;     // SECTOR COUNT: one block
            cdb[13] = 0xA0;    // DEVICE
            cdb[14] = command;
        }

        /// <summary>
        /// SAT ATA PASS-THROUGH(16), PIO data-out of one 512-byte block.
        /// </summary>
        private static void SetAtaPassThroughOut(byte[] cdb, byte command)
        {
            Array.Clear(cdb, 0, cdb.Length);
            cdb[0] = 0x85;     // ATA PASS-THROUGH(16)
            cdb[1] = 5 << 1;   // PROTOCOL 5: PIO data-out
            cdb[2] = 0x06;     // T_DIR to device, BYTE_BLOCK, T_LENGTH in SECTOR COUNT
            cdb[6] = 0x01;     // SECTOR COUNT: one block
            cdb[13] = 0xA0;    // DEVICE
            cdb[14] = command;
        }
    }
}
