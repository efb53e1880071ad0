/*
 * Wraps raw disk access for identify, SMART and ATA security password commands. Each public method
 * opens the device path through GetDiskHandler, passes the handle to an ATAClass routine, then
 * closes it before returning that routine's result. The three password methods build the same
 * 512-byte parameter block: a host selector, a security level, and the ASCII password from offset
 * 2. They differ only in which ATAClass command receives that block. Identify reads use static
 * ATAClass calls, while SMART and password calls go through the single ATAClass instance held by
 * each ATAapi object.
 */
using System;
using ATALibrary;
using System.Text;
using System.Threading;

namespace ATALibrary
{
    public class ATAapi
    {
        /// <summary>
        /// These values are written straight into byte 1 of the password block, so the numbers
        /// matter, not the names.
        /// </summary>
        public enum SecurityLevel { SecurityLevel_High = 0, SecurityLevel_Maximum = 1 };
        /// <summary>
        /// Written into byte 0 of the password block: 0 selects the user password and 1 the master
        /// password.
        /// </summary>
        public enum SecurityHost { SecurityHost_User = 0, SecurityHost_Master = 1 };

        /// <summary>
        /// Used by the instance methods; the static methods call ATAClass statics directly and
        /// never touch it.
        /// </summary>
        ATAClass ata = new ATAClass();

        /// <summary>
        /// Opens the device path with read/write sharing and unbuffered random access, and returns
        /// the raw handle. Callers own that handle and close it with ATAClass.CloseHandle.
        /// </summary>
        public static IntPtr GetDiskHandler(String DeviceID)
        {
            int cnt = 0;

            //Attempt to open the file 
            IntPtr ptrFileHandle = IntPtr.Zero;

            // The loop always runs once, since the handle starts at zero. By precedence it reads
            // as (handle is -1 and fewer than five tries) or handle is zero, so a -1 result is
            // retried at most five times and then returned as is.
            while ((ptrFileHandle.ToString() == "-1") && (cnt < 5) || (ptrFileHandle == IntPtr.Zero))
            {
                ptrFileHandle = ATAClass.CreateFile(DeviceID, ATAClass.EFileAccess.GenericAll, ATAClass.EFileShare.Read | ATAClass.EFileShare.Write, IntPtr.Zero, ATAClass.ECreationDisposition.OpenExisting, ATAClass.EFileAttributes.NoBuffering | ATAClass.EFileAttributes.RandomAccess, IntPtr.Zero);
                // Waits 200 ms after every attempt, including a successful one, so each open costs
                // at least that long.
                Thread.Sleep(200);
                cnt++;
            }

            return ptrFileHandle;
        }

        public static bool SCSI_GetDiskIDInfo(String DeviceID, ref byte[] buf_id)
        {
            bool ret = false;

            //Attempt to open the file 
            IntPtr ptrFileHandle = GetDiskHandler(DeviceID);
            // buf_id is passed by ref, so the callee may replace the caller's array.
            ret = ATAClass.ReadID_SCSI(ptrFileHandle, ref buf_id);
            ATAClass.CloseHandle(ptrFileHandle);
            return ret;
        }

        public bool SCSI_GetDiskSMARTInfo(String DeviceID, ref byte[] buf_smart)
        {
            bool ret = false;

            //Attempt to open the file 
            IntPtr ptrFileHandle = GetDiskHandler(DeviceID);
            ret = ata.ReadSMART_SCSI(ptrFileHandle, ref buf_smart);
            ATAClass.CloseHandle(ptrFileHandle);
            return ret;
        }

        public virtual bool SCSI_SetDiskLock(int iMaster, string pwd, String device, ref string errorMessage)
        {
            try
            {
                // Layout: byte 0 is the host selector, byte 1 the security level, bytes 2 onward
                // the ASCII password, and the rest zero. For example, user password "abc" gives 00
                // 01 61 62 63 followed by zeros.
                byte[] data_wt = new byte[512];

                byte[] pwd_tmp;


                for (int i = 0; i < data_wt.Length; i++)
                {
                    data_wt[i] = 0;
                }

                // Any positive iMaster picks the master password and ignores pwd; zero or negative
                // uses pwd.
                if (iMaster > 0)
                {
                    data_wt[0] = data_wt[0] = ((int)SecurityHost.SecurityHost_Master);
                    pwd_tmp = System.Text.Encoding.ASCII.GetBytes("<MASTER_PASSWORD>");
                    //Master Password Capability – offset 34 and 35 = TS
                    data_wt[34] = 0x54;//'T';
                    // Set only when locking with the master password; the unlock and disable
                    // blocks leave these two bytes zero.
                    data_wt[35] = 0x53;//'S';
                }
                else
                {
                    // Set User Password.
                    data_wt[0] = ((int)SecurityHost.SecurityHost_User);
                    // ASCII encoding turns each non-ASCII character into '?', and a null pwd
                    // throws, which the catch below reports.
                    pwd_tmp = System.Text.Encoding.ASCII.GetBytes(pwd);
                }
                // Security Level
                data_wt[1] = ((int)SecurityLevel.SecurityLevel_Maximum);


                // A password longer than 510 bytes runs past the block and throws
                // IndexOutOfRangeException, which ends in a false return.
                for (int i = 0; i < pwd_tmp.Length; i++)
                {
                    data_wt[i + 2] = pwd_tmp[i];
                }

                IntPtr hdisk = GetDiskHandler(device);

                bool ret = false;

                ret = ata.SetPassword_STD(hdisk, ref data_wt);

                ATAClass.CloseHandle(hdisk);

                return ret;
            }
            catch (Exception ex)
            {
                // Any exception becomes a false result with the full exception text in
                // errorMessage, so callers must check both.
                errorMessage = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Builds the same block as the lock method, without the offset 34 and 35 marker, and sends
        /// it as an unlock command.
        /// </summary>
        public virtual bool SCSI_SetDiskUnLock(int iMaster, string pwd, String device, ref string errorMessage)
        {
            try
            {
                byte[] data_wt = new byte[512];

                byte[] pwd_tmp;

                for (int i = 0; i < data_wt.Length; i++)
                {
                    data_wt[i] = 0;
                }

                if (iMaster > 0)
                {
                    data_wt[0] = data_wt[0] = ((int)SecurityHost.SecurityHost_Master);
                    pwd_tmp = System.Text.Encoding.ASCII.GetBytes("<MASTER_PASSWORD>");
                }
                else
                {
                    data_wt[0] = ((int)SecurityHost.SecurityHost_User);
                    pwd_tmp = System.Text.Encoding.ASCII.GetBytes(pwd);
                }

                // Security Level
                data_wt[1] = ((int)SecurityLevel.SecurityLevel_Maximum);

                for (int i = 0; i < pwd_tmp.Length; i++)
                {
                    data_wt[i + 2] = pwd_tmp[i];
                }

                IntPtr hdisk = GetDiskHandler(device);

                bool ret = false;

                ret = ata.UnlockPassword_STD(hdisk, ref data_wt);

                ATAClass.CloseHandle(hdisk);

                return ret;
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Builds the same block as the unlock method and sends it as the disable-password command.
        /// </summary>
        public virtual bool SCSI_SetDiskDisablePW(int iMaster, string pwd, String device, ref string errorMessage)
        {
            try
            {
                byte[] data_wt = new byte[512];

                byte[] pwd_tmp;

                for (int i = 0; i < data_wt.Length; i++)
                {
                    data_wt[i] = 0;
                }

                if (iMaster > 0)
                {
                    data_wt[0] = data_wt[0] = ((int)SecurityHost.SecurityHost_Master);
                    pwd_tmp = System.Text.Encoding.ASCII.GetBytes("<MASTER_PASSWORD>");
                }
                else
                {
                    data_wt[0] = ((int)SecurityHost.SecurityHost_User);
                    pwd_tmp = System.Text.Encoding.ASCII.GetBytes(pwd);
                }

                // Security Level
                data_wt[1] = ((int)SecurityLevel.SecurityLevel_Maximum);

                for (int i = 0; i < pwd_tmp.Length; i++)
                {
                    data_wt[i + 2] = pwd_tmp[i];
                }

                IntPtr hdisk = GetDiskHandler(device);

                bool ret = false;

                ret = ata.DisablePassword_STD(hdisk, ref data_wt);

                ATAClass.CloseHandle(hdisk);

                return ret;
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
                return false;
            }
        }
        /// <summary>
        /// Follows the same open, read and close pattern as SCSI_GetDiskIDInfo, but uses the
        /// Realtek NVMe identify routine.
        /// </summary>
        public static bool ReadIDInfo_SCSINVMeRealtek(String DeviceID, ref byte[] buf_id)
        {
            bool ret = false;
            IntPtr ptrFileHandle = GetDiskHandler(DeviceID);

            ret = ATAClass.ReadID_SCSINVMeRealtek(ptrFileHandle, ref buf_id);

            ATAClass.CloseHandle(ptrFileHandle);

            return ret;
        }
    }
}
