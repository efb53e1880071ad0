/*
 * Drives a disk-lock page that can lock a drive with a password, unlock it, change the password or
 * remove it. Each action works on the selected row of DiskList, where column 0 is the device path,
 * column 1 the model name, column 4 the interface type and column 6 the serial. When column 4 is
 * "NVMe" the NVMe_api path is used; otherwise the api path is used. Each masked PasswordBox has a
 * plain TextBox that can replace it, and PasswordChanged handlers enable the action buttons
 * through DiskLockRules. Slow device calls run off the UI thread while mainGrid is disabled and
 * deviceRing spins. Outcomes go to Gtracker and AppLog, and the page rescans drives when the
 * disable flow ends.
 */
using Common;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Input;
using Win_Elite_App;
using System.Management;
using System.ServiceProcess;
using System.Web.Security;


namespace Win_Elite_App.Pages.Disklock
{
    public partial class DiskLockPg : UserControl
    {
        
        private async void ButtonDisablePW_Click(object sender, RoutedEventArgs e)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Version Version_Current = assembly.GetName().Version;

            // The spinner starts before validation, so every early return below turns it off
            // again, re-enables mainGrid and clears UseGoogleUnbind to leave the page usable.
            deviceRing.IsActive = true;

            // SelectedIndex is -1 when nothing is selected. An index at or past DiskList.Count
            // means the list box and DiskList disagree, and this is treated the same way.
            this.driveListIndex = this.DriveListBox.SelectedIndex;
            if (this.driveListIndex == -1 || this.driveListIndex >= this.DiskList.Count)
            {
                mainGrid.Opacity = 1;
                mainGrid.IsEnabled = true;
                deviceRing.IsActive = false;
                this.UseGoogleUnbind = false;
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.LnotSelected);
                return;
            }

            // Everything the background step and the later steps need is copied into locals before
            // the first await. Both use the values from the moment of the click rather than
            // re-reading fields that may change while the UI thread is free.
            bool useGoogleUnbind = this.UseGoogleUnbind;
            // In the UseGoogleUnbind flow the stored AWSPassword stands in for the typed password,
            // so one disable path serves both flows.
            string password = useGoogleUnbind ? this.AWSPassword : this.PWBoxDisablePW.Password;
            string devicePath = this.DiskList[this.driveListIndex][0];
            bool isNVMe = this.DiskList[this.driveListIndex][4] == "NVMe";
            string awsSN = this.DiskList[this.driveListIndex][6];

            // The serial used for the registry hint, the OTP data and the attempt counter comes
            // from the row at selectedDiskIndex (the left/right carousel position). devicePath and
            // awsSN come from the row at driveListIndex.
            string sn = DiskList[this.selectedDiskIndex][6];
            string diskLabel = TBDiskLabel.Text;
            string lockHintText = LockHintText;

            // Only IsEnabled is changed here; every exit path below resets Opacity to 1 anyway.
            mainGrid.IsEnabled = false;

            if (useGoogleUnbind)
            {
                Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleUnbind);
                AppLog.LogCrash(WhatEvent.Func_GoogleUnbind);
            }
            else
            {
                Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskDisablePW);
                AppLog.LogCrash(WhatEvent.Func_DiskDisablePW);
            }

            // The disable command runs on a thread-pool thread. RunDiskCommandAsync turns any
            // exception into false, so flag is false both when the drive refuses and when the call
            // throws.
            bool flag = await RunDiskCommandAsync(() =>
                    this.SetDiskDisablePWCore(0, password, devicePath, isNVMe),
                "SetDiskDisablePW");
            // Only the typed-password flow reports its finish here; the unbind flow reports its
            // own finish after the remote removal below.
            if (useGoogleUnbind == false && flag)
            {
                Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskDisablePW_Finish, (Version_Current.ToString() + '-' + diskLabel));
                AppLog.LogCrash(WhatEvent.Func_DiskDisablePW_Finish);
            }

            // DiskList is checked again after the await because the UI thread was free while the
            // command ran. If the list is empty or selectedDiskIndex is out of range, the handler
            // restores the UI and ends without a result dialog.
            if (this.DiskList.Count == 0 || this.selectedDiskIndex >= this.DiskList.Count)
            {
                mainGrid.Opacity = 1;
                mainGrid.IsEnabled = true;
                deviceRing.IsActive = false;
                this.UseGoogleUnbind = false;
                return;
            }

            // Success is judged by re-reading the drive's lock state, not by flag: the text from
            // sIsLockSet(false) must contain "password removed".
            if (this.sIsLockSet(false).Contains("password removed"))
            {
                this.AWSSN = awsSN;
                try
                {
                    // The remote lookup runs off the UI thread. QuerySN returns the records for
                    // the serial; with none the result is null and no finish event is sent.
                    // Otherwise the "email" of the first record is passed to RemoveData, and only
                    // the exact reply "successfully" counts as a finished unbind.
                    string text = await Task.Run(() =>
                    {
                        Dictionary<string, string>[] array = AWS_api.QuerySN(awsSN);
                        if (array.Length == 0)
                        {
                            return null;
                        }
                        return AWS_api.RemoveData(awsSN, array[0]["email"]);
                    });
                    string a = text;
                    if (a == "successfully")
                    {
                        Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleUnbind_Finish, (Version_Current.ToString() + '-' + diskLabel));
                        AppLog.LogCrash(WhatEvent.Func_GoogleUnbind_Finish);
                    }
                    text = null;
                    a = null;
                }
                catch (Exception)
                {
                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleUnbind_Fail, (Version_Current.ToString() + '-' + diskLabel));
                    AppLog.LogCrash(WhatEvent.Func_GoogleUnbind_Fail);
                }

                global_var.bUnlockOrDisable = true;

                // The registry value keyed by the serial is removed only when the page showed a
                // lock hint, that is, when LockHintText was non-empty at click time.
                if(lockHintText != "")
                {
                    Common_Function CF = new Common_Function();
                    CF.removeRegistryValue(sn);
                }
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_success.png", Win_Elite_App.Resources.Resources.MSG_HDDDisablePasswordSuccess);
                // The OTP data for the serial is removed after the success dialog call returns;
                // the result of removeData is discarded.
                await Task.Run(() =>
                {
                    return OTPFunctions.removeData(sn);
                });
            }
            else
            {
                // Failed attempts are counted per serial in global_var.unLockCountDict, starting
                // from 0 for a serial not seen before. The first failure shows 1 in
                // MSG_attempts_remind, the second shows 2, and so on.
                int num = 0;
                if (global_var.unLockCountDict.ContainsKey(sn))
                {
                    num = global_var.unLockCountDict[sn];
                }
                num += 1;
                if (global_var.unLockCountDict.ContainsKey(sn))
                {
                    global_var.unLockCountDict[sn] = num;
                }
                else
                {
                    global_var.unLockCountDict.Add(sn, num);
                }
                string attemptsRemind = string.Format(Win_Elite_App.Resources.Resources.MSG_attempts_remind, num);
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PasswordDoesNotMatch + "\n" + attemptsRemind);
            }

            // This restore runs after both the success branch and the failure branch, so the page
            // is usable again before the rescan.
            mainGrid.Opacity = 1;
            mainGrid.IsEnabled = true;
            deviceRing.IsActive = false;
            this.UseGoogleUnbind = false;
            // The handler runs on the UI thread, so Dispatcher.Invoke at Background priority waits
            // until the rescan has run. Queued work with higher priority, such as layout and
            // render, is let through first, so the restored UI can be drawn before the drive list
            // is rebuilt.
            this.Dispatcher.Invoke(DispatcherPriority.Background, new DispatcherOperationCallback(delegate (object arg)
            {
                this.ReScanDrive_Click(null, null);
                return null;
            }), null);
        }

        /// <summary>
        /// ErrorCode and ErrorMessage are fields, so they are reset first and the caller reads
        /// values from this call only. Only the NVMe path writes ErrorCode. A failure sends one
        /// tracking event that carries the message.
        /// </summary>
        private bool SetDiskLock(int iMaster, string password, string devicePath, bool isNVMe)
        {
            ErrorCode = 0;
            ErrorMessage = string.Empty;
            bool flag;
            if (!isNVMe)
            {
                flag = api.SCSI_SetDiskLock(iMaster, password, devicePath, ref ErrorMessage);
            }
            else
            {
                flag = NVMe_api.SCSI_SetDiskLock(iMaster, password, devicePath, ref ErrorCode, ref ErrorMessage);
            }
            if (!flag)
            {
                Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskLock_Fail, "Normal DiskLock-" + ErrorMessage);
            }
            return flag;
        }

        /// <summary>
        /// Resolves the selected row and passes its device path and its interface type to
        /// SetDiskUnLockCore. It reads DriveListBox, so it must run on the UI thread. A dialog
        /// appears only when nothing is selected; an index past the list end just returns false.
        /// </summary>
        private bool SetDiskUnLock(int iMaster, string password)
        {
            this.ErrorMessage = string.Empty;
            this.driveListIndex = this.DriveListBox.SelectedIndex;
            if (this.driveListIndex == -1)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.LnotSelected);
                return false;
            }
            if (this.driveListIndex >= this.DiskList.Count)
            {
                return false;
            }
            return this.SetDiskUnLockCore(iMaster, password, this.DiskList[this.driveListIndex][0], this.DiskList[this.driveListIndex][4] == "NVMe");
        }

        /// <summary>
        /// Uses a local errorMessage instead of the ErrorMessage field, so callers get only the
        /// bool. The failure detail goes to the tracking event, prefixed "DiskDisable-" or "NVMe
        /// DiskDisable-". It touches no controls, which lets ButtonDisablePW_Click run it inside
        /// Task.Run.
        /// </summary>
        private bool SetDiskDisablePWCore(int iMaster, string password, string devicePath, bool isNVMe)
        {
            bool flag;
            string errorMessage = "";
            if (!isNVMe)
            {
                flag = api.SCSI_SetDiskDisablePW(iMaster, password, devicePath, ref errorMessage);
                if (!flag)
                {
                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskDisablePW_Fail, "DiskDisable-" + errorMessage);
                }
            }
            else
            {
                flag = NVMe_api.SCSI_SetDiskDisablePW(iMaster, password, devicePath, ref errorMessage);
                if (!flag)
                {
                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskDisablePW_Fail, "NVMe DiskDisable-" + errorMessage);
                }
            }
            return flag;
        }

        /// <summary>
        /// This is the UI-thread wrapper for SetDiskDisablePWCore, with the same selection checks
        /// as SetDiskUnLock: a dialog appears only for no selection.
        /// </summary>
        private bool SetDiskDisablePW(int iMaster, string password)
        {
            driveListIndex = this.DriveListBox.SelectedIndex;
            if (driveListIndex == -1)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.LnotSelected);
                return false;
            }
            if (this.driveListIndex >= this.DiskList.Count)
            {
                return false;
            }
            return this.SetDiskDisablePWCore(iMaster, password, DiskList[this.driveListIndex][0], DiskList[this.driveListIndex][4] == "NVMe");
        }

        /// <summary>
        /// The await resumes on the caller's context, so a caller on the UI thread continues there.
        /// An exception is logged with its full text under the given name, for example
        /// "SetDiskDisablePW: System.Exception: ...", and the method returns false.
        /// </summary>
        private async Task<bool> RunDiskCommandAsync(Func<bool> command, string name)
        {
            try
            {
                bool result = await Task.Run<bool>(command);
                return result;
            }
            catch (Exception e)
            {
                AppLog.LogCrash(name + ": " + e);
            }
            return false;
        }

        /// <summary>
        /// Clears ErrorMessage but not ErrorCode. Only the NVMe call writes ErrorCode, so after a
        /// call on the api path it still holds whatever value it had before.
        /// </summary>
        private bool SetDiskUnLockCore(int iMaster, string password, string devicePath, bool isNVMe)
        {
            ErrorMessage = string.Empty;
            bool flag;
            if (!isNVMe)
            {
                flag = api.SCSI_SetDiskUnLock(iMaster, password, devicePath, ref ErrorMessage);
                if (!flag)
                {
                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskUnLock_Fail, "Normal DiskUnLock-" + ErrorMessage);
                }
            }
            else
            {
                flag = NVMe_api.SCSI_SetDiskUnLock(iMaster, password, devicePath, ref ErrorCode, ref ErrorMessage);
                if (!flag)
                {
                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskUnLock_Fail, "NVMe DiskUnLock-" + ErrorMessage);
                }
            }
            return flag;
        }

        private void RightButton_Click(object sender, RoutedEventArgs e)
        {
            RightBtnFunc();
        }

        /// <summary>
        /// Navigation works only while the disk image border is visible. There is no upper-bound
        /// check here: hiding RightButton once selectedDiskIndex reaches DiskList.Count - 1 keeps
        /// the index in range. With 3 disks, moving from 1 to 2 makes 2 == 3 - 1 true, so the
        /// button is hidden.
        /// </summary>
        private void RightBtnFunc()
        {
            Visibility borderImgDiskVisib = BorderImgDisk.Visibility;

            if (borderImgDiskVisib != Visibility.Visible)
                return;

            selectedDiskIndex += 1;

            LeftButton.Visibility = Visibility.Visible;

            if (selectedDiskIndex == DiskList.Count - 1)
            {

                RightButton.Visibility = Visibility.Hidden;
            }
            SelectDrive_ChangebyLeftRightButton();
        }

        /// <summary>
        /// The index never goes below 0, and LeftButton is hidden once it reaches 0. RightButton is
        /// shown again because a step left always leaves a disk to the right.
        /// </summary>
        private void LeftButton_Click(object sender, RoutedEventArgs e)
        {
            Visibility borderImgDiskVisib = BorderImgDisk.Visibility;

            if (borderImgDiskVisib != Visibility.Visible)
                return;

            if (selectedDiskIndex > 0)
            {
                selectedDiskIndex -= 1;
            }

            RightButton.Visibility = Visibility.Visible;

            if (selectedDiskIndex == 0)
            {
                LeftButton.Visibility = Visibility.Hidden;
            }
            SelectDrive_ChangebyLeftRightButton();
        }

        /// <summary>
        /// Shows the stored lock hint. When there is no hint, the title and both toggle buttons are
        /// hidden instead, so an empty hint cannot be toggled again.
        /// </summary>
        private void UnlockHintClose_Click(object sender, RoutedEventArgs e)
        {
            UnlockHintCloseButton.Visibility = Visibility.Collapsed;
            UnlockHintOpenButton.Visibility = Visibility.Visible;
            if (LockHintText != "")
            {
                UnlockHintText.Visibility = Visibility.Visible;
                UnlockHintText.Text = LockHintText;
            }
            else
            {
                UnlockHintTitle.Visibility = Visibility.Hidden;
                UnlockHintCloseButton.Visibility = Visibility.Hidden;
                UnlockHintOpenButton.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Hides the hint and clears its text; UnlockHintClose_Click reloads the text from
        /// LockHintText the next time it runs.
        /// </summary>
        private void UnlockHintOpen_Click(object sender, RoutedEventArgs e)
        {
            UnlockHintCloseButton.Visibility = Visibility.Visible;
            UnlockHintOpenButton.Visibility = Visibility.Collapsed;
            UnlockHintText.Visibility = Visibility.Hidden;
            UnlockHintText.Text = "";
        }

        /// <summary>
        /// This is the same hint toggle as UnlockHintClose_Click, but for the controls on the
        /// disable-password view.
        /// </summary>
        private void UnlockHintClose_ClickDisable(object sender, RoutedEventArgs e)
        {
            UnlockHintCloseButtonDisable.Visibility = Visibility.Collapsed;
            UnlockHintOpenButtonDisable.Visibility = Visibility.Visible;
            if (LockHintText != "")
            {
                UnlockHintTextDisable.Visibility = Visibility.Visible;
                UnlockHintTextDisable.Text = LockHintText;
            }
            else
            {
                UnlockHintTitleDisable.Visibility = Visibility.Hidden;
                UnlockHintCloseButtonDisable.Visibility = Visibility.Hidden;
                UnlockHintOpenButtonDisable.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// The hint text is Collapsed here rather than Hidden as on the unlock view, so it takes no
        /// layout space while closed.
        /// </summary>
        private void UnlockHintOpen_ClickDisable(object sender, RoutedEventArgs e)
        {
            UnlockHintCloseButtonDisable.Visibility = Visibility.Visible;
            UnlockHintOpenButtonDisable.Visibility = Visibility.Collapsed;
            UnlockHintTextDisable.Visibility = Visibility.Collapsed;
            UnlockHintTextDisable.Text = "";
        }


        /// <summary>
        /// One checkbox reveals both the new-password box and the disable-password box, copying
        /// each masked value into its plain text box.
        /// </summary>
        private void ShowPasswordCharsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            this.PWBox.Visibility = Visibility.Collapsed;
            this.PWBoxText.Visibility = Visibility.Visible;
            this.PWBoxText.Text = this.PWBox.Password;
            this.PWBoxTextDisablePW.Text = this.PWBoxDisablePW.Password;
            this.PWBoxTextDisablePW.Visibility = Visibility.Visible;
            this.PWBoxDisablePW.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Nothing is copied back on uncheck, because PWBoxText_TextChanged has already kept the
        /// password boxes in step while the text boxes were shown.
        /// </summary>
        private void ShowPasswordCharsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            this.PWBox.Visibility = Visibility.Visible;
            this.PWBoxText.Visibility = Visibility.Collapsed;
            this.PWBoxTextDisablePW.Visibility = Visibility.Collapsed;
            this.PWBoxDisablePW.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Any change copies both text boxes into both password boxes, so an edit in one text box
        /// also rewrites the other password box from its own text box.
        /// </summary>
        private void PWBoxText_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.PWBox.Password = this.PWBoxText.Text;
            this.PWBoxDisablePW.Password = this.PWBoxTextDisablePW.Text;
        }

        /// <summary>
        /// One handler checks both the new/confirm pair and the disable box. LockButton is enabled
        /// only when DiskLockRules accepts the pair, and ButtonDisablePW only when it accepts the
        /// disable password.
        /// </summary>
        private void PWBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DiskLockRules.IsValidNewPassword(this.PWBox.Password, this.ConfirmPWBox.Password))
            {
                this.PasswordsMatch.Visibility = Visibility.Visible;
                this.CharLimiteMsgTxBlk.Visibility = Visibility.Collapsed;
                this.LockButton.IsEnabled = true;
            }
            else
            {
                this.PasswordsMatch.Visibility = Visibility.Collapsed;
                this.CharLimiteMsgTxBlk.Visibility = Visibility.Visible;
                this.LockButton.IsEnabled = false;
            }
            if (DiskLockRules.IsValidPassword(this.PWBoxDisablePW.Password))
            {
                this.ButtonDisablePW.IsEnabled = true;
                return;
            }
            this.ButtonDisablePW.IsEnabled = false;
            return;
        }

        private void ShowConfirmPasswordCharsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            this.ConfirmPWBox.Visibility = Visibility.Collapsed;
            this.ConfirmPWBoxText.Visibility = Visibility.Visible;
            this.ConfirmPWBoxText.Text = this.ConfirmPWBox.Password;
        }

        private void ShowConfirmPasswordCharsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            this.ConfirmPWBox.Visibility = Visibility.Visible;
            this.ConfirmPWBoxText.Visibility = Visibility.Collapsed;
        }

        private void ConfirmPWBoxText_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.ConfirmPWBox.Password = this.ConfirmPWBoxText.Text;
        }

        /// <summary>
        /// This applies the same pair check as PWBox_PasswordChanged, so editing either box of the
        /// pair updates LockButton.
        /// </summary>
        private void ConfirmPWBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DiskLockRules.IsValidNewPassword(this.PWBox.Password, this.ConfirmPWBox.Password))
            {
                this.PasswordsMatch.Visibility = Visibility.Visible;
                this.CharLimiteMsgTxBlk.Visibility = Visibility.Collapsed;
                this.LockButton.IsEnabled = true;
                return;
            }
            this.PasswordsMatch.Visibility = Visibility.Collapsed;
            this.CharLimiteMsgTxBlk.Visibility = Visibility.Visible;
            this.LockButton.IsEnabled = false;
            return;
        }

        /// <summary>
        /// The countdown timer and the link polling are stopped before any view change. Each view
        /// steps back one level: forget-password goes to unlock, validation goes to email
        /// validation, and every other state goes to the first view.
        /// </summary>
        private void ReturnBtn_Click(object sender, RoutedEventArgs e)
        {
            if (this.countDownTimer.IsEnabled == true)
            {
                this.countDownTimer.Stop();
            }
            this.StopLinkPolling();
            if (this.nowPageState == (int)PageState.ForgetPWState)
            {
                // The chained assignment sets all six code boxes to "" in one statement, and the
                // stored code is cleared along with them.
                this.Validationcode1_ForgetPW.Text = (this.Validationcode2_ForgetPW.Text = (this.Validationcode3_ForgetPW.Text = (this.Validationcode4_ForgetPW.Text = (this.Validationcode5_ForgetPW.Text = (this.Validationcode6_ForgetPW.Text = "")))));
                this.validationCodeForgetPW = "";
                this.CountDownLabel_ForgetPW.Visibility = Visibility.Hidden;
                this.ShowPageState((int)PageState.UnLockPWState);
                return;
            }
            if (this.nowPageState == (int)PageState.ValidationState)
            {
                this.CountDownLabel.Visibility = Visibility.Hidden;
                this.ShowPageState((int)PageState.EmailValidationState);
                return;
            }
            this.ShowPageState((int)PageState.FirstState);
        }
        

        private void ButtonGoUnlockPW_Click(object sender, RoutedEventArgs e)
        {
            this.ShowPageState((int)PageState.UnLockPWState);
        }

        private void ButtonGoModifyPW_Click(object sender, RoutedEventArgs e)
        {
            this.ShowPageState((int)PageState.ModifyPWState);
        }

        private void ButtonGoRemovePW_Click(object sender, RoutedEventArgs e)
        {
            this.ShowPageState((int)PageState.DisablePWState);
        }

        private void ShowUnlockPasswordCharsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            this.PWBoxUnlockPW.Visibility = Visibility.Collapsed;
            this.PWBoxTextUnlockPW.Visibility = Visibility.Visible;
            this.PWBoxTextUnlockPW.Text = this.PWBoxUnlockPW.Password;
        }

        private void ShowUnlockPasswordCharsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            this.PWBoxUnlockPW.Visibility = Visibility.Visible;
            this.PWBoxTextUnlockPW.Visibility = Visibility.Collapsed;
        }

        private void PWBoxTextUnlock_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.PWBoxUnlockPW.Password = this.PWBoxTextUnlockPW.Text;
        }

        private void PWBoxUnlock_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DiskLockRules.IsValidPassword(this.PWBoxUnlockPW.Password))
            {
                this.ButtonUnlockPW.IsEnabled = true;
                return;
            }
            this.ButtonUnlockPW.IsEnabled = false;
            return;
        }

        private void ShowOriginModifyPasswordCharsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            this.PWBoxOriginModifyPW.Visibility = Visibility.Collapsed;
            this.PWBoxTextOriginModifyPW.Visibility = Visibility.Visible;
            this.PWBoxTextOriginModifyPW.Text = this.PWBoxOriginModifyPW.Password;
        }

        private void ShowOriginModifyPasswordCharsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            this.PWBoxOriginModifyPW.Visibility = Visibility.Visible;
            this.PWBoxTextOriginModifyPW.Visibility = Visibility.Collapsed;
        }

        private void PWBoxTextOriginModify_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.PWBoxOriginModifyPW.Password = this.PWBoxTextOriginModifyPW.Text;
        }

        private void PWBoxOriginModify_PasswordChanged(object sender, RoutedEventArgs e)
        {
            
        }

        private void ShowModifyPasswordCharsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            this.PWBoxModifyPW.Visibility = Visibility.Collapsed;
            this.PWBoxTextModifyPW.Visibility = Visibility.Visible;
            this.PWBoxTextModifyPW.Text = this.PWBoxModifyPW.Password;
        }

        private void ShowModifyPasswordCharsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            this.PWBoxModifyPW.Visibility = Visibility.Visible;
            this.PWBoxTextModifyPW.Visibility = Visibility.Collapsed;
        }

        private void PWBoxTextModify_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.PWBoxModifyPW.Password = this.PWBoxTextModifyPW.Text;
        }

        /// <summary>
        /// While global_var.IsBackup is set, the page loads dimmed and disabled. The insert and
        /// remove watchers start on every load.
        /// </summary>
        private void DiskImage_Loaded(object sender, RoutedEventArgs e)
        {

            AppLog.LogCrash("===============================================================================\r\n[DiskLockPg]");

            if (global_var.IsBackup == true)
            {
                mainGrid.Opacity = 0.5;
                mainGrid.IsEnabled = false;
            }
            else
            {
                mainGrid.Opacity = 1;
                mainGrid.IsEnabled = true;
            }
            
            this.scanm_DiskInsert.Start();
            this.scanm_DiskRemove.Start();
            // The global isEliteToolBusy flag lets the first rescan run only when no other tool
            // holds it. It is held only for the duration of the synchronous rescan.
            if (global_var.isEliteToolBusy == false)
            {
                global_var.isEliteToolBusy = true;
                this.RescanDrive();
                global_var.isEliteToolBusy = false;
            }
        }

        /// <summary>
        /// Stops both watchers and clears the busy flag whether or not this page was the one that
        /// set it.
        /// </summary>
        private void DiskImage_Unloaded(object sender, RoutedEventArgs e)
        {
            this.scanm_DiskInsert.Stop();
            this.scanm_DiskRemove.Stop();
            global_var.isEliteToolBusy = false;
        }

        /// <summary>
        /// Draws the bitmap onto itself through a colour remap table, so pixels that exactly match
        /// fromColor become toColor and every other pixel is left as it was. The Bitmap passed in
        /// is changed in place and returned.
        /// </summary>
        private Bitmap ChangeColor(Bitmap image, System.Drawing.Color fromColor, System.Drawing.Color toColor)
        {
            ImageAttributes imageAttributes = new ImageAttributes();
            imageAttributes.SetRemapTable(new ColorMap[]
            {
                    new ColorMap
                    {
                        OldColor = fromColor,
                        NewColor = toColor
                    }
            }, ColorAdjustType.Bitmap);
            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.DrawImage(image, new System.Drawing.Rectangle(System.Drawing.Point.Empty, image.Size), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, imageAttributes);
            }
            return image;
        }

        /// <summary>
        /// With CacheOption set to OnLoad, the image is decoded fully during EndInit, so the
        /// BitmapImage does not need the MemoryStream after the using block disposes it.
        /// </summary>
        private BitmapImage BitmapToImageSource(Bitmap bitmap)
        {
            BitmapImage result;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                bitmap.Save(memoryStream, ImageFormat.Bmp);
                memoryStream.Position = 0L;
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memoryStream;
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                result = bitmapImage;
            }
            return result;
        }

        private void FwInfo_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Hand;
            fwInfo.Source = new BitmapImage(new Uri(@"/Images/ic_backup_help_blue.png", UriKind.Relative));
        }

        private void FwInfo_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
            fwInfo.Source = new BitmapImage(new Uri(@"/Images/ic_backup_help_grey.png", UriKind.Relative));
        }
        /// <summary>
        /// The page is disabled for about one second while the manual page is opened, which blocks
        /// repeated clicks during the launch.
        /// </summary>
        private void FwInfo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.IsEnabled = false;

            Process.Start("https://www.vendor-docs.example/Manual/Elite/#9-esd-storejetwindows-android");
            Thread.Sleep(1000);
            this.IsEnabled = true;
        }
        /// <summary>
        /// Shows the hand cursor on hover and sets the forget-password text to a brush parsed from
        /// a fixed hex colour.
        /// </summary>
        private void unlockInfo_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Hand;
            this.MsgTxForgetPW.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#FF007aff");
        }

        private void unlockInfo_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
            this.MsgTxForgetPW.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#FF007aff");
        }
        /// <summary>
        /// The manual section is chosen by global_var.UserLanguage. Any language not listed opens
        /// the same English page as "en-US".
        /// </summary>
        private void unlockInfo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.IsEnabled = false;

            switch (global_var.UserLanguage)
            {
                case "en-US":
                    Process.Start("https://www.vendor-docs.example/Manual/Elite/EN/#if-you-forget-your-password");
                    break;
                case "zh-TW":
                    Process.Start("https://www.vendor-docs.example/Manual/Elite/TW/#_12");
                    break;
                case "de-DE":
                    Process.Start("https://www.vendor-docs.example/Manual/Elite/DE/#falls-sie-ihr-passwort-vergessen");
                    break;
                case "it-IT":
                    Process.Start("https://www.vendor-docs.example/Manual/Elite/IT/#in-caso-di-password-dimenticata");
                    break;
                case "ja-JP":
                    Process.Start("https://www.vendor-docs.example/Manual/Elite/JP/#_12");
                    break;
                case "ko-KR":
                    Process.Start("https://www.vendor-docs.example/Manual/Elite/KR/#_11");
                    break;
                case "ru-RU":
                    Process.Start("https://www.vendor-docs.example/Manual/Elite/RU/#_8");
                    break;
                case "zh-CN":
                    Process.Start("https://www.vendor-docs.example/Manual/Elite/CN/#_12");
                    break;
                case "fr-FR":
                    Process.Start("https://www.vendor-docs.example/Manual/Elite/FR/#si-vous-avez-oublie-votre-mot-de-passe");
                    break;
                default:
                    Process.Start("https://www.vendor-docs.example/Manual/Elite/EN/#if-you-forget-your-password");
                    break;
            }

            
            Thread.Sleep(1000);
            this.IsEnabled = true;
        }

        /// <summary>
        /// Only the match hint changes here; no button is enabled or disabled by this handler.
        /// </summary>
        private void PWBoxModify_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Modify only compares the two boxes; ButtonModifyPW_Click applies the length and space
            // rules used for setting a password.
            if (this.ConfirmPWBoxModifyPW.Password == this.PWBoxModifyPW.Password)
            {
                this.PasswordsMatchModifyPW.Visibility = Visibility.Visible;
                this.CharLimiteMsgTxBlkModifyPW.Visibility = Visibility.Collapsed;
                return;
            }
            this.PasswordsMatchModifyPW.Visibility = Visibility.Collapsed;
            this.CharLimiteMsgTxBlkModifyPW.Visibility = Visibility.Visible;
            return;
        }
        /// <summary>
        /// The button is disabled while the flow runs, and every path re-enables it.
        /// UseGoogleUnlock stays true only when the sign-in dialog returns true and the
        /// GoogleUnlock thread starts.
        /// </summary>
        private void ButtonGoogleUnlockPW_Click(object sender, RoutedEventArgs e)
        {
            
            this.ButtonGoogleUnlockPW.IsEnabled = false;
            this.UseGoogleUnlock = true;
            // Without a serial from GetDeviceSN the flow stops at once and the flag is cleared.
            if (!GetDeviceSN())
            {
                this.UseGoogleUnlock = false;
                this.ButtonGoogleUnlockPW.IsEnabled = true;
                return;
            }
            if (MainWindow.CheckWebConnection() == true)
            {
                try
                {
                    // The sign-in window is modal and owned by the main window. A throw while it
                    // is built or shown is reported to Gtracker, AppLog and GA4tracker, with the
                    // model name from column 1 of the row at selectedDiskIndex.
                    this.googleWindow = new GoogleBinding();
                    this.googleWindow.Owner = Application.Current.MainWindow;
                    this.googleWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    this.googleWindow.CheckAuthStart();
                    this.googleWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleSignIn_Fail, "DiskLock-" + ex.Message);
                    AppLog.LogCrash("Do DiskUnLock: " + WhatEvent.Func_GoogleSignIn_Fail);
                    // These entries are added to the shared parameters field, which GA4tracker
                    // receives by reference together with userProp.
                    this.parameters.Add(EventParameter.Result, Result.GoogleUnlockFail);
                    this.parameters.Add(EventParameter.Reason, "GoogleUnLock-" + ex.Message);
                    this.userProp[UserProperty.ModelName] = this.DiskList[this.selectedDiskIndex][1];
                    GA4tracker.trackEventAsync(EventName.DiskLockResult, ref this.parameters, this.userProp);
                }
                // When sign-in succeeds, the page is dimmed and the unlock runs on a dedicated
                // thread so the UI thread is not blocked during the device call.
                if (this.googleWindow.DialogResult == true)
                {
                    this.mainGrid.Opacity = 0.5;
                    this.mainGrid.IsEnabled = false;
                    this.deviceRing.IsActive = true;
                    Thread t_GUnlock = new Thread(new ThreadStart(this.GoogleUnlock));
                    t_GUnlock.Start();
                }
                else
                {
                    this.UseGoogleUnlock = false;
                }
            }
            else
            {
                // Without a web connection the option is removed from view, not just disabled, and
                // the user is told to check the connection.
                this.GoogleUnlockMessage.Visibility = Visibility.Collapsed;
                this.ButtonGoogleUnlockPW.Visibility = Visibility.Collapsed;
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PleaseCheckInternetConnection);
                this.UseGoogleUnlock = false;
            }
            this.ButtonGoogleUnlockPW.IsEnabled = true;
        }


    }
}
