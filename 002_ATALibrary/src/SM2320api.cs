/*
 * Sends disk password commands for SM2320 devices: the public api class copies a password into a
 * zeroed 32-byte buffer, opens a handle to the named device, and passes both to SM2320Cmd.
 * SM2320Cmd sends them through the inherited SCSICommand using fixed 16-byte command blocks that
 * its constructor fills in. Each call opens its own handle and closes it after the command, so no
 * handle is kept between calls. Only the cdb arrays and dataLength on the ata instance carry state
 * across calls.
 */
using System;
using System.Text;
using System.Runtime.ConstrainedExecution;
using System.Security;

namespace ATALibrary
{
    public class SM2320api : ATAapi
    {
        /// <summary>
        /// One command object per api instance; SetPassword_STD rewrites its cdb_setPW byte 5 on
        /// every call, so calls on one instance share that array.
        /// </summary>
        SM2320Cmd ata = new SM2320Cmd();

        public override bool SCSI_SetDiskLock(int iMaster, string pwd, string device, ref string errorMessage)
        {
            try
            {
                byte[] buffer = new byte[32];
                byte[] vStr;
                IntPtr handle;

                for (int i = 0; i < buffer.Length; i++) buffer[i] = 0x0;

                // Any positive iMaster sends the fixed master string and ignores pwd; zero or
                // negative sends pwd.
                if (iMaster > 0)
                {
                    vStr = System.Text.Encoding.ASCII.GetBytes("<MASTER_PASSWORD>");
                }
                else
                {
                    vStr = System.Text.Encoding.ASCII.GetBytes(pwd);
                }
                // Bytes after the password stay zero, so "abc" gives 3 password bytes and 29 zero
                // bytes. A password longer than 32 bytes throws here, and the catch returns false.
                for (int i = 0; i < vStr.Length; i++) buffer[i] = vStr[i];

                handle = GetDiskHandler(device);
                // iMaster is passed on and stored as byte 5 of the command block, so values
                // outside 0 to 255 make Convert.ToByte throw, which ends in the catch.
                bool data = ata.SetPassword_STD(iMaster, handle, ref buffer);
                ATAClass.CloseHandle(handle);                
                return data;
            }
            catch (Exception ex)
            {
                // Prefixes the full exception text so callers can tell which device type failed; a
                // null pwd lands here via Encoding.GetBytes.
                errorMessage = "SM2320 " + ex.ToString();
                return false;
            }
        }

        public override bool SCSI_SetDiskUnLock(int iMaster, string pwd, string device, ref string errorMessage)
        {
            try
            {
                byte[] buffer = new byte[32];
                byte[] vStr;
                IntPtr handle;

                for (int i = 0; i < buffer.Length; i++) buffer[i] = 0x0;

                // Unlike the lock path, iMaster is not used here, so only the user-supplied pwd is
                // sent.
                vStr = System.Text.Encoding.ASCII.GetBytes(pwd);
                for (int i = 0; i < vStr.Length; i++) buffer[i] = vStr[i];

                handle = GetDiskHandler(device);
                bool data = ata.UnlockPassword_STD(handle, ref buffer);
                ATAClass.CloseHandle(handle);
                return data;
            }
            catch (Exception ex)
            {
                errorMessage = "SM2320 " + ex.ToString();
                return false;
            }
        }

        public override bool SCSI_SetDiskDisablePW(int iMaster, string pwd, string device, ref string errorMessage)
        {
            try
            {
                byte[] buffer = new byte[32];
                byte[] vStr;
                IntPtr handle;

                for (int i = 0; i < buffer.Length; i++) buffer[i] = 0x0;

                vStr = System.Text.Encoding.ASCII.GetBytes(pwd);
                for (int i = 0; i < vStr.Length; i++) buffer[i] = vStr[i];

                handle = GetDiskHandler(device);
                // Uses the same padding and handle steps as unlock; only the command block
                // differs.
                bool data = ata.DisablePassword_STD(handle, ref buffer);
                ATAClass.CloseHandle(handle);
                return data;
            }
            catch (Exception ex)
            {
                errorMessage = "SM2320 " + ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Has no try/catch, so exceptions from opening the handle or sending the command reach the
        /// caller, and the buffer is filled in place.
        /// </summary>
        public static bool SCSI_GetSecurityStatus(string DeviceID, ref byte[] buf_Security)
        {
            IntPtr handle = GetDiskHandler(DeviceID);
            bool data = SM2320Cmd.ReadSecurity_SCSI(handle, ref buf_Security);
            ATAClass.CloseHandle(handle);            
            return data;
        }
    }

    public class SM2320Cmd : ATAClass
    {
        public SM2320Cmd()
        {
            // Every password command moves this many bytes, matching the 32-byte buffers the api
            // methods build.
            dataLength = 32;
            cdb_setPW[0] = 0xB5;
            cdb_setPW[1] = 0xf1;
            cdb_setPW[2] = 0x04;
            cdb_setPW[3] = 0x00;
            cdb_setPW[4] = 0x00;
            cdb_setPW[5] = 0x00;
            cdb_setPW[6] = 0x00;
            cdb_setPW[7] = 0x00;
            cdb_setPW[8] = 0x08;
            cdb_setPW[9] = 0x00;
            cdb_setPW[10] = 0x00;
            cdb_setPW[11] = 0x00;
            cdb_setPW[12] = 0x00;
            cdb_setPW[13] = 0x00;
            cdb_setPW[14] = 0x00;
            cdb_setPW[15] = 0x00;

            cdb_unlock[0] = 0xB5;
            cdb_unlock[1] = 0xf0;
            cdb_unlock[2] = 0x04;
            cdb_unlock[3] = 0x00;
            cdb_unlock[4] = 0x00;
            cdb_unlock[5] = 0x00;
            cdb_unlock[6] = 0x00;
            cdb_unlock[7] = 0x00;
            cdb_unlock[8] = 0x08;
            cdb_unlock[9] = 0x00;
            cdb_unlock[10] = 0x00;
            cdb_unlock[11] = 0x00;
            cdb_unlock[12] = 0x00;
            cdb_unlock[13] = 0x00;
            cdb_unlock[14] = 0x00;
            cdb_unlock[15] = 0x00;

            cdb_disablePW[0] = 0xB5;
            // This block matches cdb_unlock except byte 10, which is 0x01 here; cdb_setPW differs
            // from cdb_unlock in byte 1.
            cdb_disablePW[1] = 0xF0;
            cdb_disablePW[2] = 0x04;
            cdb_disablePW[3] = 0x00;
            cdb_disablePW[4] = 0x00;
            cdb_disablePW[5] = 0x00;
            cdb_disablePW[6] = 0x00;
            cdb_disablePW[7] = 0x00;
            cdb_disablePW[8] = 0x08;
            cdb_disablePW[9] = 0x00;
            cdb_disablePW[10] = 0x01;
            cdb_disablePW[11] = 0x00;
            cdb_disablePW[12] = 0x00;
            cdb_disablePW[13] = 0x00;
            cdb_disablePW[14] = 0x00;
            cdb_disablePW[15] = 0x00;
        }

        public bool SetPassword_STD(int iMaster, IntPtr handle, ref byte[] data)
        {
            cdb_setPW[5] = Convert.ToByte(iMaster);
            // 0x10 equals the 16 bytes each command block holds; the buffer is sent to the device.
            return SCSICommand(handle, 0x10, cdb_setPW, dataLength, ref data, SCSI_IOCTL_DATA_OUT);
        }

        public static bool ReadSecurity_SCSI(IntPtr handle, ref byte[] data)
        {
            // Built fresh on each call rather than stored, since this method is static and has no
            // instance fields.
            byte[] cdb = new byte[16];
            cdb[0] = 0xc2;
            cdb[1] = 0x50;
            cdb[2] = 0x04;
            cdb[3] = 0x00;
            cdb[4] = 0x00;
            cdb[5] = 0x00;
            cdb[6] = 0x00;
            cdb[7] = 0x00;
            cdb[8] = 0x00;
            cdb[9] = 0x00;
            cdb[10] = 0x00;
            cdb[11] = 0x00;
            cdb[12] = 0x00;
            cdb[13] = 0x00;
            cdb[14] = 0x00;
            cdb[15] = 0x00;
            // Asks for 2048 bytes back into data, so callers should pass a buffer at least that
            // large.
            return SCSICommand(handle, 0x10, cdb, 2048, ref data, SCSI_IOCTL_DATA_IN);
        }
    }
}
