/*
 * Handles the Google-account, password-change and email-code flows of the disk-lock page, all
 * keyed to the selected drive's serial number. For the Google flows, a click handler reads the
 * serial through GetDeviceSN and shows the sign-in dialog. A worker thread then queries the remote
 * record and uses the Dispatcher to call the page's unlock, disable or set-password handlers. For
 * the email code, a send handler stores a fresh OTP, mails it through SendOTPMailAsync, starts the
 * five-minute countdown and records the mail session for CheckLinkVerified. The shared fields
 * mailSession, pollPageState and pollBusy tie the link poll to one session and one page. Six
 * filled code boxes trigger the same validation as the button.
 */
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;

namespace Win_Elite_App.Pages.Disklock
{
    /// <summary>
    /// DiskLockPg.xaml 的互動邏輯
    /// </summary>
    public partial class DiskLockPg : UserControl
    {
        /// <summary>
        /// Reads the serial from AWSSN, which GetDeviceSN must have set, and the mail from the
        /// sign-in dialog. Every UI change goes through Dispatcher.Invoke, so this can run on a
        /// worker thread, as GoogleUnbind does.
        /// </summary>
        public void GoogleUnlock()
        {
            AWSMail = googleWindow.s_AccountMail;
            // Starts as an empty array rather than null, so the Length check below never meets
            // null before the query assigns it.
            Dictionary<string, string>[] usernameDictionary = new Dictionary<string, string>[0];
            try
            {
                // The query is keyed by serial and mail. When several records come back, only the
                // first record's password is used.
                usernameDictionary = AWS_api.QuerySNEMail(AWSSN, AWSMail);
                if (usernameDictionary.Length != 0)
                {
                    // The stored password is DES-encrypted and Base64-encoded; the decrypted text
                    // is kept in the shared AWSPassword field.
                    AWSPassword = TextEncrypt.desDecryptBase64(usernameDictionary[0]["password"]);
                }
                else
                {
                    // With no matching record, the flag is reset and the dimmed grid, busy ring
                    // and button are restored, so the page is usable again.
                    this.Dispatcher.Invoke(() =>
                    {
                        MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_NoGoogleAccountOnAWS); ;
                        UseGoogleUnlock = false;
                        ButtonGoogleUnlockPW.IsEnabled = true;
                        mainGrid.Opacity = 1.0;
                        mainGrid.IsEnabled = true;
                        deviceRing.IsActive = false;
                    });
                    // This early return skips both the unlock and the clearing of s_AccountMail at
                    // the end.
                    return;
                }
            }
            catch (Exception e)
            {
                // Any exception from the query is reported as a connection problem, and the Google
                // unlock controls are hidden as well as reset.
                this.Dispatcher.Invoke(() =>
                {
                    GoogleUnlockMessage.Visibility = Visibility.Collapsed;
                    ButtonGoogleUnlockPW.Visibility = Visibility.Collapsed;
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PleaseCheckInternetConnection);
                    UseGoogleUnlock = false;
                    ButtonGoogleUnlockPW.IsEnabled = true;
                    mainGrid.Opacity = 1.0;
                    mainGrid.IsEnabled = true;
                    deviceRing.IsActive = false;
                });
                return;
            }

            // Invoke blocks the worker until the unlock handler has run on the UI thread.
            // Background priority lets pending layout and input work go first.
            this.Dispatcher.Invoke(DispatcherPriority.Background, new DispatcherOperationCallback(delegate
            {
                ButtonUnlockPW_Click(null, null);
                return null;
            }), null);

            // Runs only on the success path; both failure branches return before reaching it.
            googleWindow.s_AccountMail = "";
        }

        /// <summary>
        /// The button stays disabled while the modal sign-in dialog is open, and UseGoogleUnbind is
        /// true for the whole attempt. Every path that does not start the worker thread resets the
        /// flag.
        /// </summary>
        private void ButtonGoogleUnbind_Click(object sender, RoutedEventArgs e)
        {
            ButtonGoogleUnbind.IsEnabled = false;
            UseGoogleUnbind = true;
            // GetDeviceSN fills AWSSN from the selected row and returns false when nothing is
            // selected, after showing its own message.
            bool isSelect = GetDeviceSN();
            if (!isSelect)
            {
                UseGoogleUnbind = false;
                ButtonGoogleUnbind.IsEnabled = true;
                return;
            }
            // Connectivity is checked before the dialog is created, so the offline branch never
            // shows a sign-in window.
            if (MainWindow.CheckWebConnection())
            {
                try
                {
                    googleWindow = new GoogleBinding();
                    googleWindow.Owner = Application.Current.MainWindow;
                    googleWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                    // CheckAuthStart is called before ShowDialog, which blocks this handler until
                    // the window closes.
                    googleWindow.CheckAuthStart();
                    googleWindow.ShowDialog();//顯示第二視窗
                }
                catch (Exception ex)
                {
                    // A failure while opening the dialog is only tracked and logged. Execution
                    // still falls through to the DialogResult check.
                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleSignIn_Fail, "DiskLock-" + ex.Message);
                    AppLog.LogCrash("GoogleUnbind Fail: " + WhatEvent.Func_GoogleSignIn_Fail);//記錄GA追蹤

                }

                // DialogResult is a nullable bool; GetValueOrDefault turns a missing result into
                // false, so only an explicit true proceeds.
                if (googleWindow.DialogResult.GetValueOrDefault() == true)
                {
                    // The page is dimmed and the ring started here. GoogleUnbind undoes this on
                    // its failure paths.
                    mainGrid.Opacity = 0.5;
                    mainGrid.IsEnabled = false;
                    deviceRing.IsActive = true;
                    // A separate thread keeps the network query off the UI thread; the handler
                    // returns without waiting for it.
                    Thread thread = new Thread(GoogleUnbind);
                    thread.Start();
                }
                else
                {
                    UseGoogleUnbind = false;
                }
            }
            else
            {
                // Offline, all four unbind controls are hidden, not just the button.
                GoogleUnbindMessage.Visibility = Visibility.Collapsed;
                ButtonGoogleUnbind.Visibility = Visibility.Collapsed;
                GoogleUnbindText.Visibility = Visibility.Collapsed;
                GoogleUnbindLine.Visibility = Visibility.Collapsed;
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PleaseCheckInternetConnection);
                UseGoogleUnbind = false;
            }
            // Re-enabled on every path, including while the worker thread may still be running.
            ButtonGoogleUnbind.IsEnabled = true;
        }

        /// <summary>
        /// Follows the same steps as GoogleUnlock, but on success it queues the disable-password
        /// handler instead of the unlock handler.
        /// </summary>
        public void GoogleUnbind()
        {
            AWSMail = googleWindow.s_AccountMail;
            Dictionary<string, string>[] usernameDictionary = new Dictionary<string, string>[0];
            try
            {
                usernameDictionary = AWS_api.QuerySNEMail(AWSSN, AWSMail);
                // Only the first returned record's password is decrypted into AWSPassword.
                if (usernameDictionary.Length != 0)
                {
                    AWSPassword = TextEncrypt.desDecryptBase64(usernameDictionary[0]["password"]);
                }
                else
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_NoGoogleAccountOnAWS); ;
                        UseGoogleUnbind = false;
                        ButtonGoogleUnbind.IsEnabled = true;
                        mainGrid.Opacity = 1.0;
                        mainGrid.IsEnabled = true;
                        deviceRing.IsActive = false;
                    });
                    return;
                }
            }
            catch (Exception e)
            {
                // An exception hides the four unbind controls and restores the dimmed page, as in
                // the offline branch of the click handler.
                this.Dispatcher.Invoke(() =>
                {
                    GoogleUnbindMessage.Visibility = Visibility.Collapsed;
                    ButtonGoogleUnbind.Visibility = Visibility.Collapsed;
                    GoogleUnbindText.Visibility = Visibility.Collapsed;
                    GoogleUnbindLine.Visibility = Visibility.Collapsed;
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PleaseCheckInternetConnection);
                    UseGoogleUnbind = false;
                    ButtonGoogleUnbind.IsEnabled = true;
                    mainGrid.Opacity = 1.0;
                    mainGrid.IsEnabled = true;
                    deviceRing.IsActive = false;
                });
                return;
            }

            // Invoke waits until ButtonDisablePW_Click has finished on the UI thread before the
            // mail is cleared.
            this.Dispatcher.Invoke(DispatcherPriority.Background, new DispatcherOperationCallback(delegate
            {
                ButtonDisablePW_Click(null, null);
                return null;
            }), null);

            googleWindow.s_AccountMail = "";
        }

        /// <summary>
        /// Toggles the hint panel. When the open button is Collapsed or Hidden the close handler
        /// runs, otherwise the open handler runs.
        /// </summary>
        private void HintTitle_Clicked(object sender, MouseButtonEventArgs e)
        {
            if (UnlockHintOpenButton.Visibility == Visibility.Collapsed || UnlockHintOpenButton.Visibility == Visibility.Hidden)
            {
                UnlockHintClose_Click(null, null);
            }
            else
            {
                UnlockHintOpen_Click(null, null);
            }
        }

        /// <summary>
        /// Same toggle as HintTitle_Clicked, for the controls used when disabling.
        /// </summary>
        private void DisalbeHintTitle_Clicked(object sender, MouseButtonEventArgs e)
        {
            if (UnlockHintOpenButtonDisable.Visibility == Visibility.Collapsed || UnlockHintOpenButtonDisable.Visibility == Visibility.Hidden)
            {
                UnlockHintClose_ClickDisable(null, null);
            }
            else
            {
                UnlockHintOpen_ClickDisable(null, null);
            }
        }

        /// <summary>
        /// Swaps the masked box for the plain text box and copies the current password into it.
        /// ConfirmPWBoxTextModify_TextChanged then copies edits back, keeping both boxes equal.
        /// </summary>
        private void ShowModifyConfirmPasswordCharsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ConfirmPWBoxModifyPW.Visibility = Visibility.Collapsed;
            ConfirmPWBoxTextModifyPW.Visibility = Visibility.Visible;
            ConfirmPWBoxTextModifyPW.Text = ConfirmPWBoxModifyPW.Password;
        }

        /// <summary>
        /// Returns false for index -1, meaning no row is selected. Otherwise column 6 of the
        /// selected DiskList row becomes AWSSN.
        /// </summary>
        public bool GetDeviceSN()
        {
            driveListIndex = DriveListBox.SelectedIndex;
            if (driveListIndex == -1)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.LnotSelected);
                return false;
            }
            AWSSN = DiskList[driveListIndex][6];
            return true;
        }

        /// <summary>
        /// Encrypts the typed password with the same DES/Base64 scheme and uploads it under the
        /// serial and mail. Success requires the reply to equal "set successfully" exactly; an
        /// exception becomes "" and takes the failure path.
        /// </summary>
        public void GoogleLock()
        {
            AWSMail = googleWindow.s_AccountMail;
            AWSPassword = TextEncrypt.desEncryptBase64(PWBox.Password);
            string rstr = "";
            try
            {
                rstr = AWS_api.UploadtoDynamoDB(AWSSN, AWSMail, AWSPassword);
            }
            catch (Exception ex)
            {
                rstr = "";
            }
            if (rstr == "set successfully")
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new DispatcherOperationCallback(delegate
                {
                    SetPWBtn_Click(false);
                    return null;
                }), null);
            }
            else
            {
                // On failure the user is asked whether to lock the drive anyway. Yes queues
                // SetPWBtn_Click(false) as the success path does, while No only restores the page.
                this.Dispatcher.Invoke(() =>
                {
                    UseGoogleLock = false;
                    bool needSetPW = MessageDialog.MessageDialogwithYesNo(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_NoInternetWantLock);
                    mainGrid.Opacity = 1.0;
                    mainGrid.IsEnabled = true;
                    deviceRing.IsActive = false;

                    if (needSetPW)
                    {
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new DispatcherOperationCallback(delegate
                        {
                            SetPWBtn_Click(false);
                            return null;
                        }), null);
                    }
                });
            }
            // Runs on both paths, so the flag and the stored mail are always reset once the upload
            // has been tried.
            UseGoogleLock = false;
            googleWindow.s_AccountMail = "";
        }

        private void ShowModifyConfirmPasswordCharsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            ConfirmPWBoxModifyPW.Visibility = Visibility.Visible;
            ConfirmPWBoxTextModifyPW.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Copies the visible text back into the masked box, which also fires
        /// ConfirmPWBoxModify_PasswordChanged and updates the match hint.
        /// </summary>
        private void ConfirmPWBoxTextModify_TextChanged(object sender, TextChangedEventArgs e)
        {
            ConfirmPWBoxModifyPW.Password = ConfirmPWBoxTextModifyPW.Text;
        }

        /// <summary>
        /// Compares the confirm and new passwords. Two empty boxes also count as a match.
        /// </summary>
        private void ConfirmPWBoxModify_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (ConfirmPWBoxModifyPW.Password == PWBoxModifyPW.Password)
            {
                PasswordsMatchModifyPW.Visibility = Visibility.Visible;
                CharLimiteMsgTxBlkModifyPW.Visibility = Visibility.Collapsed;
            }
            else
            {
                PasswordsMatchModifyPW.Visibility = Visibility.Collapsed;
                CharLimiteMsgTxBlkModifyPW.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Changes the drive password: unlocks with the old password, then sets the new one
        /// (master first, then user) through the same library calls as unlock and lock.
        /// </summary>
        private async void ButtonModifyPW_Click(object sender, RoutedEventArgs e)
        {
            string oldPassword = PWBoxOriginModifyPW.Password;
            string newPassword = PWBoxModifyPW.Password;
            // DiskLockRules decides validity. The message prefers the mismatch text whenever the
            // two entries differ, and shows the length rule otherwise.
            if (!DiskLockRules.IsValidNewPassword(newPassword, ConfirmPWBoxModifyPW.Password))
            {
                string message = newPassword != ConfirmPWBoxModifyPW.Password ? Win_Elite_App.Resources.Resources.MSG_PasswordNotMatch : Win_Elite_App.Resources.Resources.MSG_PWLimition;
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", message);
                return;
            }
            driveListIndex = DriveListBox.SelectedIndex;
            // Also rejects an index past the end of DiskList, which can happen if the list changed
            // after selection.
            if (driveListIndex == -1 || driveListIndex >= DiskList.Count)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.LnotSelected);
                return;
            }
            // Column 0 is the device path, and column 4 equal to "NVMe" selects the NVMe branch of
            // the disk calls.
            string devicePath = DiskList[driveListIndex][0];
            bool isNVMe_M = DiskList[driveListIndex][4] == "NVMe";
            // The serial for the OTP record is read from the row at selectedDiskIndex.
            string sn = DiskList[selectedDiskIndex][6];

            ((App)Application.Current).Copying = true;
            mainGrid.IsEnabled = false;
            deviceRing.IsActive = true;
            bool changed = await RunDiskCommandAsync(() =>
            {
                // Short-circuit order: a failed unlock with the old password stops everything, and
                // a failed first SetDiskLock(1) skips SetDiskLock(0). So changed is true only if
                // all three calls succeed.
                return SetDiskUnLockCore(0, oldPassword, devicePath, isNVMe_M) && SetDiskLock(1, newPassword, devicePath, isNVMe_M) && SetDiskLock(0, newPassword, devicePath, isNVMe_M);
            }, "ChangeDiskPW");
            if (changed)
            {
                // As after an unlock, a single OTP record is given the drive's password now in force.
                List<JsonData> otpDatas = await Task.Run(() => { return OTPFunctions.queryData(sn); });
                // The record is updated only when exactly one exists; zero or several records are
                // left unchanged.
                if (otpDatas != null && otpDatas.Count == 1)
                {
                    JsonData otpData = otpDatas[0];
                    // The email and code stay as stored; only the password is replaced with the
                    // new one.
                    await Task.Run(() => { return OTPFunctions.registerData(sn, otpData.email, otpData.otpCode, newPassword); });
                }
            }
            ((App)Application.Current).Copying = false;
            mainGrid.IsEnabled = true;
            deviceRing.IsActive = false;
            // All three password boxes are cleared whatever the outcome, so no password is left on
            // the page.
            PWBoxOriginModifyPW.Password = PWBoxModifyPW.Password = ConfirmPWBoxModifyPW.Password = "";
            if (changed)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_success.png", Win_Elite_App.Resources.Resources.LChangePW + ": " + Win_Elite_App.Resources.Resources.LDone);
            }
            else
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.LChangePW + ": " + Win_Elite_App.Resources.Resources.LFailed);
            }
            // Returning and rescanning lets the drive list show the drive's new lock state.
            ReturnBtn_Click(null, null);
            ReScanDrive_Click(null, null);
        }

        /// <summary>
        /// Each btn_select handler stores its own fixed number, 1 to 5, in asm_selectedDiskIndex
        /// and passes it to ChangeModel.
        /// </summary>
        private void btn_select1(object sender, MouseButtonEventArgs e)
        {
            asm_selectedDiskIndex = 1;
            ChangeModel(asm_selectedDiskIndex);
        }

        private void btn_select2(object sender, MouseButtonEventArgs e)
        {
            asm_selectedDiskIndex = 2;
            ChangeModel(asm_selectedDiskIndex);
        }

        private void btn_select3(object sender, MouseButtonEventArgs e)
        {
            asm_selectedDiskIndex = 3;
            ChangeModel(asm_selectedDiskIndex);
        }

        private void btn_select4(object sender, MouseButtonEventArgs e)
        {
            asm_selectedDiskIndex = 4;
            ChangeModel(asm_selectedDiskIndex);
        }

        private void btn_select5(object sender, MouseButtonEventArgs e)
        {
            asm_selectedDiskIndex = 5;
            ChangeModel(asm_selectedDiskIndex);
        }

        /// <summary>
        /// Opens the help page matching global_var.UserLanguage through the shell. Any language not
        /// listed opens the English page, the same as "en-US".
        /// </summary>
        private void UpdateTitle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.IsEnabled = false;

            switch (global_var.UserLanguage)
            {
                case "en-US":
                    Process.Start("https://www.galvonia-info.example/Manual/Elite/EN/#11-faqs");
                    break;
                case "zh-TW":
                    Process.Start("https://www.galvonia-info.example/Manual/Elite/TW/#11");
                    break;
                case "de-DE":
                    Process.Start("https://www.galvonia-info.example/Manual/Elite/DE/#11-faqs");
                    break;
                case "it-IT":
                    Process.Start("https://www.galvonia-info.example/Manual/Elite/IT/#11-faqs");
                    break;
                case "ja-JP":
                    Process.Start("https://www.galvonia-info.example/Manual/Elite/JP/#11");
                    break;
                case "ko-KR":
                    Process.Start("https://www.galvonia-info.example/Manual/Elite/KR/#11-faqs");
                    break;
                case "ru-RU":
                    Process.Start("https://www.galvonia-info.example/Manual/Elite/RU/#11");
                    break;
                case "zh-CN":
                    Process.Start("https://www.galvonia-info.example/Manual/Elite/CN/#11");
                    break;
                case "fr-FR":
                    Process.Start("https://www.galvonia-info.example/Manual/Elite/FR/#si-vous-avez-oublie-votre-mot-de-passe");
                    break;
                default:
                    Process.Start("https://www.galvonia-info.example/Manual/Elite/EN/#11-faqs");
                    break;
            }

            // The one-second sleep runs on the UI thread, so the page stays disabled and
            // unresponsive for that second before being re-enabled.
            Thread.Sleep(1000);
            this.IsEnabled = true;
        }

        /// <summary>
        /// Reacts only when a box reaches MaxLength. The first digit run in the box name gives its
        /// position, for example "1" from Validationcode1_ForgetPW.
        /// </summary>
        private void ValidationcodeForgetPW_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox.Text.Length == textBox.MaxLength) // 当文本框已填满
            {
                var match = Regex.Match(textBox.Name, @"\d+", RegexOptions.None, TimeSpan.FromMilliseconds(500));
                if (match.Success)
                {
                    // 检查是否所有文本框都已填写
                    string enteredCode = Validationcode1_ForgetPW.Text +
                                         Validationcode2_ForgetPW.Text +
                                         Validationcode3_ForgetPW.Text +
                                         Validationcode4_ForgetPW.Text +
                                         Validationcode5_ForgetPW.Text +
                                         Validationcode6_ForgetPW.Text;

                    // Validation starts only when the six boxes together hold 6 characters and no
                    // code is pending. An empty validationCodeForgetPW means none is pending, and
                    // the failure path resets it to "".
                    if (enteredCode.Length == 6 && validationCodeForgetPW == "")
                    {
                        // 如果所有文本框都已填写，自动触发验证
                        validationCodeForgetPW = enteredCode;
                        ValidationBtn_ForgetPW_Click(null, null);
                    }
                    else
                    {
                        // Otherwise focus moves on. For example, filling box 3 focuses
                        // Validationcode4_ForgetPW, while filling box 6 with others empty looks up
                        // box 7, finds nothing, and leaves focus in place.
                        int nextNumber = int.Parse(match.Value) + 1;
                        var nextTextBox = this.FindName("Validationcode" + nextNumber + "_ForgetPW") as TextBox;
                        if (nextTextBox != null)
                            nextTextBox.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Same auto-advance and auto-validate logic as the forget-password variant, for the
        /// first-time binding boxes and the validationCode field.
        /// </summary>
        private void Validationcode_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox.Text.Length == textBox.MaxLength) // 当文本框已填满
            {
                var match = Regex.Match(textBox.Name, @"\d+", RegexOptions.None, TimeSpan.FromMilliseconds(500));
                if (match.Success)
                {
                    // 检查是否所有文本框都已填写
                    string enteredCode = Validationcode1.Text +
                                         Validationcode2.Text +
                                         Validationcode3.Text +
                                         Validationcode4.Text +
                                         Validationcode5.Text +
                                         Validationcode6.Text;

                    if (enteredCode.Length == 6 && validationCode == "")
                    {
                        // 如果所有文本框都已填写，自动触发验证
                        validationCode = enteredCode;
                        ValidationBtn_Click(null, null);
                    }
                    else
                    {
                        int nextNumber = int.Parse(match.Value) + 1;
                        // Box 6 leads to a lookup of Validationcode7, which returns null, so focus
                        // stays where it is.
                        var nextTextBox = this.FindName("Validationcode" + nextNumber) as TextBox;
                        if (nextTextBox != null)
                            nextTextBox.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Handles Backspace for both sets of code boxes. An empty box sends focus back one box,
        /// and a filled box loses its last character.
        /// </summary>
        private void Validationcode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox currentTextBox = sender as TextBox;

            if (e.Key == Key.Back)
            {
                if (string.IsNullOrEmpty(currentTextBox.Text))
                {
                    // 当前文本框为空时，将焦点移动到上一个文本框
                    MoveFocusToPreviousTextBox(currentTextBox);
                }
                else
                {
                    // 否则，只清除当前文本框并将焦点留在当前文本框
                    currentTextBox.Text = currentTextBox.Text.Substring(0, currentTextBox.Text.Length - 1);
                }
            }
        }

        /// <summary>
        /// Any name containing Validationcode1 is a first box, in either set, so there is nothing
        /// before it.
        /// </summary>
        private void MoveFocusToPreviousTextBox(TextBox currentTextBox)
        {
            if (currentTextBox.Name.Contains("Validationcode1"))
            {
                return;
            }
            string previousTextBoxName;
            if (currentTextBox.Name.Contains("ForgetPW"))
            {
                // "Validationcode" is 14 characters long, so index 14 holds the digit. For
                // example, Validationcode4_ForgetPW yields Validationcode3_ForgetPW.
                previousTextBoxName = "Validationcode" + (int.Parse(currentTextBox.Name.Substring(14, 1)) - 1) + "_ForgetPW";
            }
            else
            {
                // Plain boxes end with their digit, so Validationcode5 yields Validationcode4.
                previousTextBoxName = "Validationcode" + (int.Parse(currentTextBox.Name.Substring(currentTextBox.Name.Length - 1)) - 1);
            }
            TextBox previousTextBox = this.FindName(previousTextBoxName) as TextBox;
            if (previousTextBox != null)
            {
                previousTextBox.Focus();
            }
        }

        /// <summary>
        /// Only an empty address is rejected here. The format check is in emailAdr_TextChanged,
        /// which keeps sendBtn disabled until DiskLockRules accepts it.
        /// </summary>
        private async void sendBtn_Click(object sender, RoutedEventArgs e)
        {
            string email = emailAdr.Text;
            if (email.Length == 0)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_AuthEmail);
                return;
            }
            // The new code is stored in OTP before sending, and ValidationBtn_Click compares the
            // typed digits against this field.
            OTP = OTPFunctions.getOTP();
            string otpStr = OTP;
            MailSendResult sendResult = await SendOTPMailAsync(otpStr, email, OTPType.FirstTime.ToString());
            // A null result means SendOTPMailAsync found no connection; a result with Success
            // false means sending failed.
            if (sendResult == null)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PleaseCheckInternetConnection);
            }
            else if (sendResult.Success == true)
            {
                string str = string.Format(Win_Elite_App.Resources.Resources.MSG_EmailSended, email);
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_success.png", str);
                // On success the code page opens, a five-minute countdown starts, and the mail
                // session is recorded so CheckLinkVerified can poll it.
                ShowPageState((int)Pages.OTPPage);
                remainingCountDownTime = TimeSpan.FromMinutes(5);
                CountDownLabel.Visibility = Visibility.Visible;
                countDownTimer.Start();
                StartLinkPolling(sendResult, (int)Pages.OTPPage);
            }
            else
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.LFailed);
            }
        }

        /// <summary>
        /// Has three outcomes: null when ConnectionExists is false, a result with Success false
        /// when an exception is caught, or whatever sendOTPMailEx returns. The finally block
        /// restores the grid and ring in every case.
        /// </summary>
        private async Task<MailSendResult> SendOTPMailAsync(string otp, string email, string type, string modelName = "")
        {
            deviceRing.IsActive = true;
            mainGrid.IsEnabled = false;
            try
            {
                // The connection check and the send both run on a worker thread, while the await
                // resumes on the UI thread for the finally block.
                return await Task.Run(() =>
                {
                    if (!OTPFunctions.ConnectionExists())
                    {
                        return null;
                    }
                    return OTPFunctions.sendOTPMailEx(otp, email, type, modelName);
                });
            }
            catch (Exception ex)
            {
                AppLog.LogCrash("SendOTPMailAsync: " + ex);
                return new MailSendResult { Success = false };
            }
            finally
            {
                mainGrid.IsEnabled = true;
                deviceRing.IsActive = false;
            }
        }

        /// <summary>
        /// Only records what CheckLinkVerified needs: the session with its id and secret, and the
        /// page it belongs to. Resetting pollBusy lets the next check run at once.
        /// </summary>
        private void StartLinkPolling(MailSendResult session, int pageState)
        {
            mailSession = session;
            pollPageState = pageState;
            pollTickCounter = 0;
            pollBusy = false;
        }

        /// <summary>
        /// Setting mailSession to null makes any later CheckLinkVerified return early. It also
        /// makes one already waiting on the network fail its ReferenceEquals check.
        /// </summary>
        private void StopLinkPolling()
        {
            mailSession = null;
            pollPageState = -1;
            pollTickCounter = 0;
        }

        /// <summary>
        /// Each call makes at most one status request. pollBusy drops calls that arrive while a
        /// request is still running, and the session and page are copied first so later changes can
        /// be spotted.
        /// </summary>
        private async void CheckLinkVerified()
        {
            if (pollBusy)
            {
                return;
            }

            var session = mailSession;
            if (session == null || !session.HasLink)
            {
                return;
            }

            int pageState = pollPageState;
            string result = "";

            pollBusy = true;
            try
            {
                // The status request runs off the UI thread; any exception becomes "", which
                // matches no case below and so keeps polling.
                result = await Task.Run(() =>
                {
                    return OTPFunctions.checkVerifyStatus(session.SessionId, session.PollSecret);
                });
            }
            catch
            {
                result = "";
            }
            finally
            {
                pollBusy = false;
            }

            // 依主執行緒再做一次防呆檢查，避免 await 期間跳頁造成誤判
            if (!ReferenceEquals(session, mailSession))
            {
                return;
            }
            if (nowPageState != pageState)
            {
                return;
            }
            if (!countDownTimer.IsEnabled)
            {
                return;
            }
            if (DiskList.Count == 0 || selectedDiskIndex >= DiskList.Count)
            {
                return;
            }
            try
            {
                // VERIFIED stops both the poll and the countdown before completing the flow that
                // belongs to the recorded page.
                if (result == "VERIFIED")
                {
                    StopLinkPolling();
                    countDownTimer.Stop();
                    parameters.Add(EventParameter.Result, Result.OTPVerify);
                    GA4tracker.trackEventAsync(EventName.OTPResult, ref parameters);
                    if (pageState == (int)Pages.OTPPage)
                    {
                        CountDownLabel.Visibility = Visibility.Hidden;
                        OnValidationSuccess();
                    }
                    else if (pageState == (int)Pages.ForgetPasswordPage)
                    {
                        CountDownLabel_ForgetPW.Visibility = Visibility.Hidden;
                        await OnForgetPWValidationSuccess();
                    }
                }
                else if (result == "EXPIRED" || result == "FORBIDDEN" || result == "INVALID")
                {
                    StopLinkPolling();
                }
            }
            catch (Exception ex)
            {
                AppLog.LogCrash("CheckLinkVerified: " + ex);
                StopLinkPolling();
            }
        }

        /// <summary>
        /// An empty OTP never matches, even if the typed code is also empty. A wrong code clears
        /// the six boxes and validationCode so the auto-trigger can fire again.
        /// </summary>
        private void ValidationBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(OTP) && OTP == validationCode)
            {
                parameters.Add(EventParameter.Result, Result.OTPPassword);
                GA4tracker.trackEventAsync(EventName.OTPResult, ref parameters);
                StopLinkPolling();
                OnValidationSuccess();
            }
            else
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_ValidationFail);
                Validationcode1.Text = Validationcode2.Text = Validationcode3.Text = Validationcode4.Text = Validationcode5.Text = Validationcode6.Text = "";
                validationCode = "";
                Validationcode1.Focus();
            }
        }
        /// <summary>
        /// Values are copied on the UI thread before Task.Run so the background send reads no
        /// controls. The bind mail is not awaited, and SetPWBtn_Click(true) runs straight away.
        /// </summary>
        private void OnValidationSuccess()
        {
            StopLinkPolling();
            string mail = emailAdr.Text;
            string otp = OTP;
            string modelNameShort = ESD_ModelNameShort;
            Task.Run(() =>
            {
                OTPFunctions.sendOTPMail(otp, mail, OTPType.Bind.ToString(), modelNameShort);
            });
            MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_success.png", Win_Elite_App.Resources.Resources.MSG_ValidationSuccess);
            SetPWBtn_Click(true);
        }

        /// <summary>
        /// Can be reached both from the link poll and from the typed code. Without a selected
        /// record it only stops polling and the countdown.
        /// </summary>
        private async Task OnForgetPWValidationSuccess()
        {
            StopLinkPolling();
            countDownTimer.Stop();
            CountDownLabel_ForgetPW.Visibility = Visibility.Hidden;
            if (selectedJsonData != null)
            {
                // Unlocks with the password held in the stored record, then records the
                // forget-password result.
                await UnlockOTP(selectedJsonData.UserPassword);
                parameters.Add(EventParameter.Result, Result.OTPForgetPW);
                GA4tracker.trackEventAsync(EventName.OTPResult, ref parameters);
            }
        }

        private void ButtonForgetPW_Click(object sender, RoutedEventArgs e)
        {
            // Forget-password is refused while UnlockWithDisable is checked.
            if (UnlockWithDisable.IsChecked == true)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_ForgetPW_Warning);
                return;
            }
            ShowPageState((int)Pages.ForgetPasswordPage);
        }

        /// <summary>
        /// Same check as ValidationBtn_Click, against the forget-password code. On failure
        /// validationCodeForgetPW is reset so the auto-trigger works again.
        /// </summary>
        private async void ValidationBtn_ForgetPW_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(OTP) && OTP == validationCodeForgetPW)
            {
                parameters.Add(EventParameter.Result, Result.OTPPassword);
                GA4tracker.trackEventAsync(EventName.OTPResult, ref parameters);
                await OnForgetPWValidationSuccess();
            }
            else
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_ValidationFail);
                Validationcode1_ForgetPW.Text = Validationcode2_ForgetPW.Text = Validationcode3_ForgetPW.Text = Validationcode4_ForgetPW.Text = Validationcode5_ForgetPW.Text = Validationcode6_ForgetPW.Text = "";
                Validationcode1_ForgetPW.Focus();
                validationCodeForgetPW = "";
            }
        }

        private void ButtonSkip_Click(object sender, RoutedEventArgs e)
        {
            MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_success.png", Win_Elite_App.Resources.Resources.Reinsert);
            // The page state is set to ReInsertPage before ReturnBtn_Click is queued, so the
            // return handler runs with that state.
            nowPageState = (int)Pages.ReInsertPage;
            this.Dispatcher.Invoke(DispatcherPriority.Background, new DispatcherOperationCallback(delegate
            {
                ReturnBtn_Click(null, null);
                return null;
            }), null);
            parameters.Add(EventParameter.Result, Result.OTPIgnore);
            GA4tracker.trackEventAsync(EventName.OTPResult, ref parameters);
        }

        /// <summary>
        /// BeginInvoke queues the enable change to run after this handler instead of applying it
        /// inline.
        /// </summary>
        private void emailAdr_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DiskLockRules.IsValidEmail(emailAdr.Text))
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    sendBtn.IsEnabled = true;
                }));
            }
            else
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    sendBtn.IsEnabled = false;
                }));
            }

        }

        /// <summary>
        /// Stops the old session first, so a status check already in flight is ignored after it
        /// returns. The countdown restarts and the boxes clear only when the new mail is sent.
        /// </summary>
        private async void ResendBtn_Click(object sender, RoutedEventArgs e)
        {
            string email = emailAdr.Text;
            StopLinkPolling();
            OTP = OTPFunctions.getOTP();
            string otpStr = OTP;
            MailSendResult sendResult = await SendOTPMailAsync(otpStr, email, OTPType.FirstTime.ToString());
            if (sendResult == null)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PleaseCheckInternetConnection);
            }
            else if (sendResult.Success)
            {
                remainingCountDownTime = TimeSpan.FromMinutes(5);
                CountDownLabel.Visibility = Visibility.Visible;
                countDownTimer.Start();
                string str = string.Format(Win_Elite_App.Resources.Resources.MSG_EmailSended, email);
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_success.png", str);
                Validationcode1.Text = Validationcode2.Text = Validationcode3.Text = Validationcode4.Text = Validationcode5.Text = Validationcode6.Text = "";
                validationCode = "";
                StartLinkPolling(sendResult, (int)Pages.OTPPage);
            }
            else
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.LFailed);
            }
        }

        /// <summary>
        /// Needs a record already chosen by an earlier sendForgetPWOTP call; without one nothing
        /// happens.
        /// </summary>
        private async void ResendBtn_ForgetPW_Click(object sender, RoutedEventArgs e)
        {
            if (selectedJsonData == null)
                return;
            await sendForgetPWOTP(selectedJsonData);
        }

        /// <summary>
        /// Mails a new code to the record's address; once sent, state 9 shows the code page and
        /// the countdown and link poll start.
        /// </summary>
        private async Task sendForgetPWOTP(JsonData d)
        {
            // The record is stored so OnForgetPWValidationSuccess can unlock with its password
            // later.
            selectedJsonData = d;
            string email = d.email;
            StopLinkPolling();
            OTP = OTPFunctions.getOTP();
            string otpStr = OTP;
            MailSendResult sendResult = await SendOTPMailAsync(otpStr, email, OTPType.ForgetPW.ToString());
            if (sendResult == null)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PleaseCheckInternetConnection);
            }
            else if (sendResult.Success)
            {
                ShowPageState((int)Pages.ForgetPasswordPage);
                CountDownLabel_ForgetPW.Visibility = Visibility.Visible;
                remainingCountDownTime = TimeSpan.FromMinutes(5);
                countDownTimer.Start();
                // The resend button is disabled after a successful send.
                ResendBtn_ForgetPW.IsEnabled = false;
                string str = string.Format(Win_Elite_App.Resources.Resources.MSG_EmailSended, email);
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_success.png", str);
                Validationcode1_ForgetPW.Text = Validationcode2_ForgetPW.Text = Validationcode3_ForgetPW.Text = Validationcode4_ForgetPW.Text = Validationcode5_ForgetPW.Text = Validationcode6_ForgetPW.Text = "";
                validationCodeForgetPW = "";
                Validationcode1_ForgetPW.Focus();
                StartLinkPolling(sendResult, (int)Pages.ForgetPasswordPage);
            }
            else
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.LFailed);
            }
        }

        /// <summary>
        /// Marks paste, copy and cut as handled before they run, so the text box cannot use the
        /// clipboard.
        /// </summary>
        private void ConfirmPWBoxText_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == ApplicationCommands.Paste || e.Command == ApplicationCommands.Copy || e.Command == ApplicationCommands.Cut)
            { e.Handled = true; }

        }

        /// <summary>
        /// Stops the link poll so a later check cannot act on a page that is no longer loaded.
        /// </summary>
        private void mainGrid_Unloaded(object sender, RoutedEventArgs e)
        {
            mainGrid.Visibility = Visibility.Hidden;
            StopLinkPolling();
        }
    }
}
