/*
 * Shows modal ModernDialog prompts and sends NVMe vendor lock, unlock and password-disable
 * commands to a disk. Each MessageDialog method builds a content control and wraps it in a dialog
 * with PawButton-styled buttons. It then blocks in ShowDialog and reports the choice through its
 * return value or shared global_var fields, most of which are reset before showing so that closing
 * the window counts as a negative answer. NVMe_api packs a 512-byte command holding a mode byte, a
 * master/user selector and an ASCII password, opens a disk handle with retries, sends the command
 * with an operation number and closes the handle. Unlock and disable also ask Windows to refresh
 * the disk properties.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Data;
using System.Windows;
using System.Windows.Controls;

using Win_Elite_App.Pages;
using Win_Elite_App.Resources;

using FirstFloor.ModernUI.Windows.Controls;


using System.Collections.Generic;


namespace Win_Elite_App
{
    /// <summary>
    /// Stateless static helpers apart from the two shared fields below; every call builds a new
    /// content control, dialog and button set.
    /// </summary>
    public class MessageDialog
    {
        /// <summary>
        /// Set only by MessageDialogwith2PWStartCancel and still refers to the last such dialog
        /// after it closes.
        /// </summary>
        public static ModernDialog DialogStart;
        /// <summary>
        /// Shared by both Start/Cancel password dialogs; each call replaces it with its own new
        /// hidden button, so it always refers to the most recently built Start button.
        /// </summary>
        public static Button btn_Start;

        /// <summary>
        /// OK stores the items checked in the tree into global_var.FileSystemObjectInfos and Cancel
        /// sets it to null. The field is not reset before showing, so closing the window any other
        /// way leaves whatever value it held before. Callers read the field after this returns.
        /// </summary>
        public static  void MessageDialogFileExplorer(string dialogTitle, ItemCollection items)
        {
            InfodialogFileExplorer infodialog = new InfodialogFileExplorer(dialogTitle, items);

            ModernDialog Dialog = new ModernDialog
            {
                Title = dialogTitle,
                Content = infodialog,
                SizeToContent = SizeToContent.WidthAndHeight,
            };

            // FindResource throws if the PawButton key is missing; each button gets its own new
            // Style based on that resource.
            Button btnOK = new Button() { Content = Resources.Resources.LOk, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style) };
            Button btnCancel = new Button() { Content = Resources.Resources.LCancel, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style) };

            // Click handlers run inside ShowDialog's modal loop, so the global is already set when
            // ShowDialog returns to the caller.
            btnOK.Click += (ss, ee) =>
            {
                global_var.FileSystemObjectInfos = infodialog.GetCheckedItemsByTree();
                Dialog.Close();
            };

            btnCancel.Click += (ss, ee) =>
            {
                global_var.FileSystemObjectInfos = null;
                Dialog.Close();
            };

            Dialog.Buttons = new[] { btnOK, btnCancel };
            Dialog.ShowDialog();
        }

        /// <summary>
        /// Shows a list of paths and returns the Yes/No answer through global_var.bYesNo; btnFlag
        /// false turns it into a plain OK notice.
        /// </summary>
        public static bool MessageDialogCustomContent(string dialogTitle, List<string> errorPaths, bool btnFlag = true)
        {
            InfodialogCustomcontent infodialog = new InfodialogCustomcontent();

            // The caller's list is bound as ItemsSource itself, not copied into the control.
            infodialog.fileListView.ItemsSource = errorPaths;

            ModernDialog Dialog = new ModernDialog
            {
                Title = dialogTitle,
                Content = infodialog,
                SizeToContent = SizeToContent.WidthAndHeight,
            };

            Button btnYes = new Button() { Content = Resources.Resources.LYes, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style) };
            Button btnNo = new Button() { Content = Resources.Resources.LNo, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style) };
            Button btnOk = new Button() { Content = Resources.Resources.LOk, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style) };

            btnOk.Click += (ss, ee) =>
            {
                Dialog.Close();
            };

            btnYes.Click += (ss, ee) =>
            {
                Dialog.Close();
                global_var.bYesNo = true;
            };

            btnNo.Click += (ss, ee) =>
            {
                Dialog.Close();
                global_var.bYesNo = false;
            };

            if (btnFlag == false)
            {
                // OK does not touch global_var.bYesNo, so in this mode the result is false.
                Dialog.Buttons = new[] { btnOk };
            }
            else
            {
                // No is placed before Yes, the same order MessageDialogwithYesNo uses.
                Dialog.Buttons = new[] { btnNo, btnYes };
            }

            // Reset so that a stale true from an earlier Yes/No dialog cannot leak into this
            // result.
            global_var.bYesNo = false;
            Dialog.ShowDialog();
            // Closing the window without pressing a button leaves bYesNo false.
            return global_var.bYesNo;
        }

        /// <summary>
        /// Information dialog with a single OK button and no result. The image path is parsed as a
        /// relative URI, so an absolute path makes the Uri constructor throw before any dialog
        /// appears.
        /// </summary>
        public static void MessageDialogwithOK(string dialogTitle, string imagePath, string contentText)
        {
            Infodialogcontent infodialog = new Infodialogcontent();

            infodialog.InfoContentImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(imagePath, UriKind.Relative));

            infodialog.InfoContentTB.Text = contentText;


            ModernDialog Dialog = new ModernDialog
            {
                Title = dialogTitle,
                Content = infodialog,
                SizeToContent = SizeToContent.WidthAndHeight,
            };

            Button btnOK = new Button() { Content = Resources.Resources.LOk, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style) };

            btnOK.Click += (ss, ee) =>
            {
                Dialog.Close();
            };

            Dialog.Buttons = new[] { btnOK};
            Dialog.ShowDialog();
        }

        /// <summary>
        /// Returns true only when OK is pressed; Cancel and closing the window both give false.
        /// </summary>
        public static bool MessageDialogwithOKCancel(string dialogTitle, string imageURI, string contentText)
        {
            Infodialogcontent infodialog = new Infodialogcontent();
            infodialog.InfoContentImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(imageURI, UriKind.Relative));

            infodialog.InfoContentTB.Text = contentText;

            ModernDialog Dialog = new ModernDialog
            {
                Title = dialogTitle,
                Content = infodialog,
                SizeToContent = SizeToContent.WidthAndHeight,
            };

            Button btnOK = new Button() { Content = Resources.Resources.LOk, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style) };
            Button btnCancel = new Button() { Content = Resources.Resources.LCancel, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style) };

            btnOK.Click += (ss, ee) =>
            {
                // Closing first is fine: ShowDialog returns only after this handler finishes, so
                // the flag is set before the caller reads it.
                Dialog.Close();
                global_var.bOKdeleteTask = true;
            };

            btnCancel.Click += (ss, ee) =>
            {
                Dialog.Close();
                global_var.bOKdeleteTask = false;
            };

            Dialog.Buttons = new[] { btnCancel, btnOK };
            global_var.bOKdeleteTask = false;
            Dialog.ShowDialog();
            // Closing the window by other means leaves bOKdeleteTask false.
            return global_var.bOKdeleteTask;
        }

        /// <summary>
        /// Uses the same global_var.bYesNo flag as MessageDialogCustomContent, reset to false
        /// before showing.
        /// </summary>
        public static bool MessageDialogwithYesNo(string dialogTitle, string imageURI, string contentText)
        {
            Infodialogcontent infodialog = new Infodialogcontent();
            infodialog.InfoContentImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(imageURI, UriKind.Relative));

            infodialog.InfoContentTB.Text = contentText;

            ModernDialog Dialog = new ModernDialog
            {
                Title = dialogTitle,
                Content = infodialog,
                SizeToContent = SizeToContent.WidthAndHeight,
            };

            Button btnYes = new Button() { Content = Resources.Resources.LYes, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style) };
            Button btnNo = new Button() { Content = Resources.Resources.LNo, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style) };

            btnYes.Click += (ss, ee) =>
            {
                Dialog.Close();
                global_var.bYesNo = true;
            };

            btnNo.Click += (ss, ee) =>
            {
                Dialog.Close();
                global_var.bYesNo = false;
            };


            Dialog.Buttons = new[] { btnNo, btnYes };
            global_var.bYesNo = false;
            Dialog.ShowDialog();
            return global_var.bYesNo;
        }

        /// <summary>
        /// Returns the typed password on OK and an empty string on Cancel or close, so an empty
        /// password entered with OK looks the same as a cancel.
        /// </summary>
        public static string MessageDialogwith1PWOKCancel(string dialogTitle, string imageURI, string contentText)
        {
            Infodialogcontent1PW infodialog = new Infodialogcontent1PW();
            infodialog.InfoContentImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(imageURI, UriKind.Relative));

            infodialog.InfoContentTB.Text = contentText;

            ModernDialog Dialog = new ModernDialog
            {
                Title = dialogTitle,
                Content = infodialog,
                SizeToContent = SizeToContent.WidthAndHeight,
            };

            Button btnOK = new Button() { Content = Resources.Resources.LOk, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style) };
            Button btnCancel = new Button() { Content = Resources.Resources.LCancel, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style) };

            btnOK.Click += (ss, ee) =>
            {
                Dialog.Close();
                // Read from the PasswordBox after Close; the control still holds its text at this
                // point.
                global_var.sPWmodifyTask = infodialog.PWBox.Password;
            };

            btnCancel.Click += (ss, ee) =>
            {
                Dialog.Close();
                global_var.sPWmodifyTask = "";
            };

            Dialog.Buttons = new[] { btnCancel, btnOK };
            global_var.sPWmodifyTask = "";
            Dialog.ShowDialog();
            return global_var.sPWmodifyTask;
        }

        /// <summary>
        /// Returns true only when Start is pressed and both password boxes hold the same text;
        /// Cancel, close or a mismatch return false.
        /// </summary>
        public static bool MessageDialogwith2PWStartCancel(string dialogTitle, string imageURI, string contentText)
        {
            // Captured by the click handlers and set before ShowDialog returns, so the return
            // reflects the button pressed.
            bool bsave = false;
            Infodialogcontent2PW infodialog = new Infodialogcontent2PW();
            infodialog.InfoContentImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(imageURI, UriKind.Relative));

            infodialog.InfoContentTB.Text = contentText;

            DialogStart = new ModernDialog
            {
                Title = dialogTitle,
                Content = infodialog,
                SizeToContent = SizeToContent.WidthAndHeight,
            };

            // Start is created hidden; nothing in this method makes it visible, so until
            // btn_Start.Visibility is changed elsewhere only Cancel or closing the window can end
            // the dialog.
            btn_Start = new Button() { Content = Resources.Resources.LStart, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style), Visibility = Visibility.Hidden };
            Button btnCancel = new Button() { Content = Resources.Resources.LCancel, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style) };

            btn_Start.Click += (ss, ee) =>
            {
                // Both passwords are stored before the comparison, so the globals hold them even
                // when they differ.
                global_var.sPWencryptTask = infodialog.PWBox.Password;
                global_var.sPWConfirmencryptTask = infodialog.ConfirmPWBox.Password;
                DialogStart.Close();

                // Plain string equality: "abc" and "abc" give true, "abc" and "abC" give false,
                // and two empty boxes also give true.
                if (infodialog.PWBox.Password == infodialog.ConfirmPWBox.Password)
                {
                    bsave = true;
                }
                else
                {
                    bsave = false;
                }
            };

            btnCancel.Click += (ss, ee) =>
            {
                DialogStart.Close();
                // Cancel clears only the first password; both were emptied before the dialog
                // opened.
                global_var.sPWencryptTask = "";
                bsave = false;
            };


            DialogStart.Buttons = new[] { btnCancel, btn_Start };
            global_var.sPWencryptTask = "";
            global_var.sPWConfirmencryptTask = "";
            DialogStart.ShowDialog();
            return bsave;
        }

        /// <summary>
        /// Returns true whenever Start is pressed, with no check on the password, so an empty
        /// password still returns true.
        /// </summary>
        public static bool MessageDialogwith1PWStartCancel(string dialogTitle, string imageURI, string contentText)
        {
            bool bsave = false;
            Infodialogcontent1PW infodialog = new Infodialogcontent1PW();
            infodialog.InfoContentImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(imageURI, UriKind.Relative));

            infodialog.InfoContentTB.Text = contentText;

            ModernDialog Dialog = new ModernDialog
            {
                Title = dialogTitle,
                Content = infodialog,
                SizeToContent = SizeToContent.WidthAndHeight,
            };

            // Replaces any Start button left in btn_Start by the two-password dialog.
            btn_Start = new Button() { Content = Resources.Resources.LStart, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style), Visibility = Visibility.Hidden };
            Button btnCancel = new Button() { Content = Resources.Resources.LCancel, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style) };

            // The password goes to global_var.sPWdecryptTask, which is reset to empty before the
            // dialog opens.
            btn_Start.Click += (ss, ee) =>
            {
                global_var.sPWdecryptTask = infodialog.PWBox.Password;
                Dialog.Close();
                bsave = true;
            };

            btnCancel.Click += (ss, ee) =>
            {
                Dialog.Close();
                global_var.sPWdecryptTask = "";
                bsave = false;
            };


            Dialog.Buttons = new[] { btnCancel, btn_Start };
            global_var.sPWdecryptTask = "";
            Dialog.ShowDialog();
            return bsave;
        }

        /// <summary>
        /// Returns the check box state at the moment OK is pressed; closing the window without OK
        /// returns false.
        /// </summary>
        public static bool MessageDialogwithCheckBoxOK(string dialogTitle, string imageURI, string contentText, string contentTextCB, string filePath="")
        {
            bool bResult = false;

            InfodialogcontentCB infodialog = new InfodialogcontentCB();
            infodialog.InfoContentImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(imageURI, UriKind.Relative));

            infodialog.InfoContentTB.Text = contentText;
            infodialog.InfoCheckBox.Content = contentTextCB;
            // The path panel is shown only for a non-empty filePath; otherwise the control keeps
            // its default visibility for it.
            if(!string.IsNullOrEmpty(filePath))
            {
                infodialog.PathPanel.Visibility = Visibility.Visible;
                infodialog.FilePath.Text = filePath;
            }


            ModernDialog Dialog = new ModernDialog
            {
                Title = dialogTitle,
                Content = infodialog,
                SizeToContent = SizeToContent.WidthAndHeight,
            };

            Button btnOK = new Button() { Content = Resources.Resources.LOk, Style = new Style(typeof(Button), Application.Current.FindResource("PawButton") as Style) };

            btnOK.Click += (ss, ee) =>
            {
                Dialog.Close();
                // IsChecked is a nullable bool, so an indeterminate (null) state counts as false
                // here.
                if (infodialog.InfoCheckBox.IsChecked == true)
                {
                    bResult = true;
                }
                else
                {
                    bResult = false;
                }
            };

            Dialog.Buttons = new[] { btnOK };
            Dialog.ShowDialog();
            return bResult;
        }
    }

    /// <summary>
    /// Each instance owns its own NVMe command sender and common helper; the three public methods
    /// share one packet layout and differ in operation number and follow-up steps.
    /// </summary>
    public class NVMe_api
    {
        public enum SecurityHost               //The host doing the action.
        {
            SecurityHost_User,             //Command issued by the user.
            SecurityHost_Master,            //Command issued by the Master.
        };

        public enum SecurityLevel                 //The security level of the drive.
        {
            SecurityLevel_High,            //High level of security.
            SecurityLevel_Maximum,          //Maximum Security.
        };

        /// <summary>
        /// Static and used only in the catch blocks below to report failures.
        /// </summary>
        public static GoogleTracker Gtracker;

        // 鎖定碟片的API
        NVME.NVMECmd NvmeCmd = new NVME.NVMECmd();
        private global::Common.Common_Function Common_function = new global::Common.Common_Function();
        /// <summary>
        /// Filled from the static assembly field, which is initialised before any instance field,
        /// and used as a prefix in failure reports.
        /// </summary>
        Version Version_Current = assembly.GetName().Version;

        private static System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

        /// <summary>
        /// Windows control code that asks the disk driver to re-read the drive's properties; it
        /// takes no input or output buffer.
        /// </summary>
        public const int IOCTL_DISK_UPDATE_PROPERTIES = 0x0007_0140;

        /// <summary>
        /// Imported with SetLastError, but the callers below ignore both the return value and the
        /// last error.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern bool DeviceIoControl(IntPtr hFile, int dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, out int nBytesReturned, IntPtr lpOverlapped);


        /// <summary>
        /// 取得碟片控制的Handler(利用 common的function實現)
        /// </summary>
        /// <param name="DeviceID"></param>
        /// <returns></returns>
        IntPtr GetDiskHandler(string DeviceID)
        {
            // An attempt that returns -1 or zero is retried, at most 5 attempts, with a 200 ms
            // pause after each attempt. A non-zero, non -1 handle ends the loop at once.
            int retryTimes = 0;
            IntPtr DiskHandler = IntPtr.Zero;

            while ((DiskHandler.ToString() == "-1" || DiskHandler == IntPtr.Zero) && retryTimes < 5)
            {
                DiskHandler = Common_function.Create_Handle(DeviceID);
                System.Threading.Thread.Sleep(200);
                retryTimes++;
            }

            // After five unsuccessful attempts the last value is returned as is, which may be -1
            // or zero; a success on the first attempt still waits the 200 ms once.
            return DiskHandler;
        }

        /// <summary>
        /// 鎖定硬碟
        /// A. 呼叫方式：傳入任何磁碟路徑（不一定要Physical）
        /// B. 舊版問題：因採用寫死的磁碟號碼作為參數，故在多顆SSD中參數不一致，將導致OPtane PEK230EX無法鎖碟)
        ///        因Nvme_Send_Payloadcommand負責打API，將device地址作為檢定，故更改代碼使此問題修正。
        /// </summary>
        /// <param name="iMaster">1:主管理者。0:User</param>
        /// <returns>执行异常 false；执行成功 true</returns>
        public Boolean SCSI_SetDiskLock(int iMaster, string pwd, string device, ref int errorCode, ref string errorMessage)
        {
            // Sends operation 1 with the shared packet layout: byte 0 set to 1, byte 1 choosing
            // the master or user password, and the password in ASCII from byte 2 onward, with all
            // other bytes zero.
            try
            {
                byte[] cmd = new byte[512];
                byte[] pwdArr;
                for (int i = 0; i < cmd.Length; i++)
                    cmd[i] = 0;
                // Any positive iMaster selects the master path, which ignores the pwd argument and
                // uses the fixed string instead.
                if (iMaster > 0)
                {
                    cmd[1] = 1;//将1行的第2位填为01--用MasterPassword
                    pwdArr = Encoding.ASCII.GetBytes("MASTER_PASSWORD");
                    // These two extra bytes are set only in the master path.
                    cmd[34] = 84;
                    cmd[35] = 83;
                }
                else
                {
                    cmd[1] = 0;//将1行的第2位填为00--用UserPassword
                    // Encoding.ASCII turns each non-ASCII character into '?', so for example
                    // "pässwort" is sent with '?' in place of the 'ä'.
                    pwdArr = Encoding.ASCII.GetBytes(pwd);
                }
                cmd[0] = 1;
                // An 8-character password such as "abcd1234" fills bytes 2 to 9. A password longer
                // than 510 bytes runs past the array, throws, and ends in the catch block, which
                // returns false.
                for (int i = 0; i < pwdArr.Length; i++)
                    cmd[i + 2] = pwdArr[i];

                IntPtr hFile = GetDiskHandler(device);
                // The operation number passed to the vendor command: 1 here, 2 in
                // SCSI_SetDiskUnLock and 6 in SCSI_SetDiskDisablePW.
                int cns = 1;
                byte[] buffer = new byte[512];
                byte[] cqDW = new byte[16];
                buffer = cmd;

                // Only a zero handle is caught here, and errorCode and errorMessage are left
                // unchanged on this path.
                if (hFile == IntPtr.Zero)
                {
                    Console.WriteLine("Create Handle Fail");
                    return false;
                }

                // 打出第一手API
                bool flag = NvmeCmd.Nvme_Send_CommandVendor(hFile, cns, ref buffer, ref cqDW, ref errorCode);

                // 由於常常出現handler 沒被釋放掉的問題，故使用common的
                Common_function.closeHandle(hFile);
                // The vendor call's result is returned and errorCode is whatever that call wrote;
                // the lock path does not send the property-refresh request.
                return flag;

            }
            catch (Exception ex)
            {
                // Failures are reported with the app version and exception message, logged as a
                // crash, and returned as false with the full exception text in errorMessage.
                Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskLock_Fail, Version_Current.ToString() + "-" + ex.Message);
                AppLog.LogCrash(WhatEvent.Func_DiskLock_Fail);

                errorMessage = ex.ToString();
                return false;
            }

        }

        /// <summary>
        /// 解除硬碟鎖定
        /// A. 呼叫方式：傳入任何磁碟路徑（不一定要Physical）
        /// B. 舊版問題：因採用寫死的磁碟號碼作為參數，故在多顆SSD中參數不一致，將導致OPtane PEK230EX無法鎖碟)
        ///        因Nvme_Send_Payloadcommand負責打API，將device地址作為檢定，故更改代碼使此問題修正。
        /// 增加截碼代碼，若OS刷新與實體資訊不符將導致上層不會signal，故增加DeviceIoControl讓硬碟自行Update一次與OS同步。
        /// </summary>
        /// <param name="iMaster">1:主管理者。0:User</param>
        /// <returns>执行异常 false；执行成功 true</returns>
        public Boolean SCSI_SetDiskUnLock(int iMaster, String pwd, string device, ref int errorCode, ref string errorMessage)
        {
            // Same packet as SCSI_SetDiskLock sent with operation 2, followed by a property
            // refresh so Windows picks up the unlocked state.
            try
            {
                byte[] cmd = new byte[512];
                byte[] pwdArr;
                for (int i = 0; i < cmd.Length; i++)
                    cmd[i] = 0;
                if (iMaster > 0)
                {
                    cmd[1] = 1;//将1行的第2位填为01--用MasterPassword
                    pwdArr = Encoding.ASCII.GetBytes("MASTER_PASSWORD");
                    cmd[34] = 84;
                    cmd[35] = 83;
                }
                else
                {
                    cmd[1] = 0;//将1行的第2位填为00--用UserPassword
                    pwdArr = Encoding.ASCII.GetBytes(pwd);
                }
                cmd[0] = 1;
                // copy 表裡一致的userPW
                for (int i = 0; i < pwdArr.Length; i++)
                    cmd[i + 2] = pwdArr[i];

                IntPtr hFile = GetDiskHandler(device);
                // Operation 2 selects unlock.
                int cns = 2;
                byte[] buffer = new byte[512];
                byte[] cqDW = new byte[16];
                buffer = cmd;

                if (hFile ==IntPtr.Zero)
                {
                    Console.WriteLine("Create Handle Fail");
                    return false;
                }

                // 打出第一手API
                bool flag = NvmeCmd.Nvme_Send_CommandVendor(hFile, cns, ref buffer, ref cqDW, ref errorCode);

                int nInBufferSize;
                // Sent whatever the vendor call returned, and before the handle is closed, because
                // it needs the open handle.
                DeviceIoControl(hFile, IOCTL_DISK_UPDATE_PROPERTIES, IntPtr.Zero, 0, IntPtr.Zero, 0, out nInBufferSize, IntPtr.Zero);

                // 由於常常出現handler 沒被釋放掉的問題，故使用common的
                Common_function.closeHandle(hFile);

                return flag;
            }
            catch (Exception ex)
            {
                Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskUnLock_Fail, Version_Current.ToString() + "-" + ex.Message);
                AppLog.LogCrash(WhatEvent.Func_DiskUnLock_Fail);

                errorMessage = ex.ToString();
                return false;
            }

        }

        /// <summary>
        /// 硬碟停用密碼 --停用後再插拔碟，就會立刻解鎖！
        /// </summary>
        /// <param name="iMaster">1:主管理者。0:User</param>
        /// <returns>执行异常 false；执行成功 true</returns>
        public Boolean SCSI_SetDiskDisablePW(int iMaster, string pwd, string device, ref string errorMessage)
        {
            // Same packet sent with operation 6; unlike lock and unlock it has no errorCode
            // parameter, so the caller gets only the bool and errorMessage.
            try
            {
                byte[] cmd = new byte[512];
                byte[] pwdArr;
                for (int i = 0; i < cmd.Length; i++)
                    cmd[i] = 0;
                if (iMaster > 0)
                {
                    cmd[1] = 1;//将1行的第2位填为01--用MasterPassword
                    pwdArr = Encoding.ASCII.GetBytes("MASTER_PASSWORD");
                    cmd[34] = 84;
                    cmd[35] = 83;
                }
                else
                {
                    cmd[1] = 0;//将1行的第2位填为00--用UserPassword
                    pwdArr = Encoding.ASCII.GetBytes(pwd);
                }
                cmd[0] = 1;
                // copy 表裡一致的userPW
                for (int i = 0; i < pwdArr.Length; i++)
                    cmd[i + 2] = pwdArr[i];

                IntPtr hFile = GetDiskHandler(device);
                int cns = 6;
                byte[] buffer = new byte[512];
                byte[] cqDW = new byte[16];
                buffer = cmd;

                if (hFile == IntPtr.Zero)
                {
                    Console.WriteLine("Create Handle Fail");
                    return false;
                }

                // Receives the vendor error code, but the value is not passed back to the caller.
                int errorCode = 0;
                // 打出第一手API
                bool flag = NvmeCmd.Nvme_Send_CommandVendor(hFile, cns, ref buffer, ref cqDW, ref errorCode);

                int nInBufferSize;
                // As in unlock, the refresh is requested on the still-open handle whatever the
                // command returned.
                DeviceIoControl(hFile, IOCTL_DISK_UPDATE_PROPERTIES, IntPtr.Zero, 0, IntPtr.Zero, 0, out nInBufferSize, IntPtr.Zero);

                // 由於常常出現handler 沒被釋放掉的問題，故使用common的
                Common_function.closeHandle(hFile);

                return flag;
            }
            catch (Exception ex)
            {
                // Reported under its own disable-password event, otherwise the same failure
                // handling as lock and unlock.
                Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskDisablePW_Fail, Version_Current.ToString() + "-" + ex.Message);
                AppLog.LogCrash(WhatEvent.Func_DiskDisablePW_Fail);

                errorMessage = ex.ToString();
                return false;
            }


        }
    }
}
