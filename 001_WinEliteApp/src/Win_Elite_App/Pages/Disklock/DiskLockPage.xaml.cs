/*
 * Drives the lock, unlock and one-time-code registration flows of a disk lock page. The lock and
 * unlock flows first read their inputs from the selected DiskList row on the UI thread. They then
 * run the disk commands on the thread pool and read the drive's security status back through
 * sIsLockSet. Its returned text, together with the isLock, isLockSet and isPWExpired fields it
 * sets, decides which result is reported and shown. The unlock page's extra buttons come from an
 * AWS_api serial lookup and an OTP record lookup that run in parallel, tagged with a version
 * number so stale answers are dropped. Each flow reports actions and results through the shared
 * parameters and userProp fields, and the lock and unlock flows queue drive rescans through the
 * dispatcher.
 */
using ATALibrary;
using Newtonsoft.Json;
using Common;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace Win_Elite_App.Pages.Disklock
{
    public partial class DiskLockPg : System.Windows.Controls.UserControl, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Runs one of two flows. With isOTP false it locks the selected disk with the typed
        /// password. With isOTP true it registers the disk serial, the e-mail address, the entered
        /// code and the typed password with the OTP service. The busy ring is switched on before
        /// either flow starts.
        /// </summary>
        private async void SetPWBtn_Click(bool isOTP = false)
        {
            deviceRing.IsActive = true;

            if (isOTP == false) 
            {
                // The same check runs in SetPWBtn_Click_1 before it calls here. If it fails, the
                // else branch tells a mismatch apart from a password that breaks the rules.
                if (DiskLockRules.IsValidNewPassword(PWBox.Password, ConfirmPWBox.Password)) 
                {
                    // The Google choice is copied before any await, so the result events below
                    // report the same mode as the action event even if UseGoogleLock changes while
                    // the disk command runs.
                    var passHasGoogleData = UseGoogleLock;

                    //Disk Lock
                    nowPageState = (int)PageState.SetPWState;

                    // Value and Action, and later Result and Reason, go into the shared parameters
                    // field, which is passed by reference to GA4tracker for both the action event
                    // and the result event.
                    parameters.Add(EventParameter.Value, Value.DiskLock);
                    if (passHasGoogleData == true)
                    {
                        Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleDiskLock, null, null);
                        AppLog.LogCrash(WhatEvent.Func_GoogleDiskLock);

                        parameters.Add(EventParameter.Action, DiskAction.GoogleLock);
                    } else
                    {
                        Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskLock, null, null);
                        AppLog.LogCrash(WhatEvent.Func_DiskLock);

                        parameters.Add(EventParameter.Action, DiskAction.Lock);
                    }
                    GA4tracker.trackEventAsync(EventName.CommonAction, ref parameters, null);

                    BeforeStatus = NowStatus;
                    ClickBtn = "SetPWBtn";

                    // The list box index chooses the device. An index of -1 means nothing is
                    // selected, and an index at or past DiskList.Count is out of range; either
                    // case stops the flow with the not-selected message before any control is
                    // disabled.
                    driveListIndex = DriveListBox.SelectedIndex;
                    if (driveListIndex == -1 || driveListIndex >= DiskList.Count)
                    {
                        deviceRing.IsActive = false;
                        MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, imagePath: "/Images/ic_log_info.png", contentText: Win_Elite_App.Resources.Resources.LnotSelected);
                        return;
                    }

                    // Every value the worker lambda needs is read here on the UI thread, because
                    // WPF controls may only be touched from their own thread. Column 0 is the
                    // device path, 4 the interface type, 1 the model and 6 the serial. The serial
                    // and model come from the row at selectedDiskIndex, while the path comes from
                    // the list box selection.
                    string password = PWBox.Password;
                    string devicePath = DiskList[driveListIndex][0];
                    var isNVMe_C = (DiskList[driveListIndex][4] == "NVMe");
                    string sn = DiskList[selectedDiskIndex][6];
                    string modelName = DiskList[selectedDiskIndex][1];
                    string lockHintC = LockHint.Text;

                    ((App)Application.Current).Copying = true;
                    // copyFinish stays false unless both disk commands report success. The App
                    // Copying flag set just above stays raised until after the registry write.
                    var copyFinish = false;

                    // The password boxes, the button and the main grid are disabled so no second
                    // lock can start while the command runs. The boxes and button come back right
                    // after it, and the grid comes back only once the status check is done.
                    PWBox.IsEnabled = false;
                    ConfirmPWBox.IsEnabled = false;
                    SetPWBtn.IsEnabled = false;
                    mainGrid.IsEnabled = false;

                    try
                    {
                        // SetDiskLock is called with 1 and then with 0. Because && short-circuits,
                        // the second call runs only if the first returns true. Any exception from
                        // either call is logged and counted as failure.
                        copyFinish = await System.Threading.Tasks.Task.Run(() =>
                        {
                            return SetDiskLock(1, password, devicePath, isNVMe_C) && SetDiskLock(0, password, devicePath, isNVMe_C);
                        });
                    }
                    catch (Exception er)
                    {
                        AppLog.LogCrash("SetDiskLock: " + er);
                        copyFinish = false;
                    }

                    // On success the lock hint text is written to the registry, keyed by the disk
                    // serial. The unlock path removes that entry when the password is disabled and
                    // a hint was shown.
                    if (copyFinish == true)
                    {
                        var commonFunc = new Common_Function();
                        commonFunc.setRegistryValue(sn, lockHintC);
                    }
                    else
                    {
                        // On failure the dialog is shown first, then ReturnBtn_Click runs through
                        // the dispatcher. The flow still goes on to the status check below.
                        MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, imagePath: "/Images/ic_log_fail.png", contentText: Win_Elite_App.Resources.Resources.MSG_HDDLockFailed);
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new DispatcherOperationCallback((unused) =>
                        {
                            ReturnBtn_Click(null, null);
                            return null;
                        }), null);
                    }

                    // After input is re-enabled, the drive status is read again. With doLock true,
                    // sIsLockSet returns text containing " password is set," only when the
                    // password bit is set and the locked bit is clear, for example ModelX password
                    // is set, please reinsert it. Any other status, including an empty string,
                    // goes to the failure report.
                    PWBox.IsEnabled = true;
                    ConfirmPWBox.IsEnabled = true;
                    SetPWBtn.IsEnabled = true;

                    ((App)Application.Current).Copying = false;

                    //Check Lock status
                    if (sIsLockSet(true).Contains(" password is set,"))
                    {
                        // Reaching here means the drive reports a password that is set but not yet
                        // enforced. The result event carries the model name as a user property.
                        if (passHasGoogleData == true)
                        {
                            parameters.Add(EventParameter.Result, Result.GoogleLockComplete);
                        }
                        else
                        {
                            parameters.Add(EventParameter.Result, Result.LockComplete);
                        }
                        userProp[UserProperty.ModelName] = modelName;
                        GA4tracker.trackEventAsync(EventName.DiskLockResult, ref parameters, userProp);

                        // A disk counts as OTP-capable when its upper-cased model contains any
                        // OTPDeviceList entry, or its lower-cased model contains esd270. Because
                        // that test sits inside Any, the esd270 case only counts when
                        // OTPDeviceList has at least one entry. The connection check runs only for
                        // such disks.
                        var isOTPDisk = OTPDeviceList.Any(s => { return modelName.ToUpper().Contains(s) || modelName.ToLower().Contains("esd270"); });
                        bool isOTPConnected = false;

                        if (isOTPDisk == true)
                        {
                            isOTPConnected = await System.Threading.Tasks.Task.Run(() =>
                            {
                                return OTPFunctions.ConnectionExists();
                            });
                        }

                        // The grid and ring are restored here, ahead of either success dialog.
                        mainGrid.IsEnabled = true;
                        mainGrid.Opacity = 1;
                        deviceRing.IsActive = false;

                        // When the OTP service is reachable, the page moves to the e-mail step
                        // instead of asking for reinsertion, and any old OTP record for this
                        // serial is removed. The early return skips the rescans and the finish
                        // event further down.
                        if (isOTPConnected == true) {
                            // The short model name (from "ESD" on, e.g. ESD310C) goes into the bind mail.
                            int esdAt = modelName.ToUpper().IndexOf("ESD");
                            // With no ESD in the name, the full model name is used unchanged: ABC
                            // Drive stays ABC Drive, while abc esd310c becomes ESD310C.
                            ESD_ModelNameShort = esdAt >= 0 ? modelName.Substring(esdAt).ToUpper() : modelName;
                            MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, imagePath: "/Images/ic_log_success.png", contentText: Win_Elite_App.Resources.Resources.LockSuccess);
                            ShowPageState((int)PageState.EmailValidationState);

                            await System.Threading.Tasks.Task.Run(() => { return OTPFunctions.removeData(sn, null); });
                            return;
                        }
                        else
                        {
                            // Disks without OTP support, or without a connection, get the success
                            // message plus the reinsert request.
                            MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, imagePath: "/Images/ic_log_success.png", contentText: Win_Elite_App.Resources.Resources.LockSuccess + Win_Elite_App.Resources.Resources.Reinsert);
                        }
                    }
                    else
                    {
                        mainGrid.IsEnabled = true;

                        // The reason string joins the error code and message held in fields. For
                        // example, ErrorCode 5 and ErrorMessage busy give -Error code:5-busy, so
                        // the reason becomes Lock-Error code:5-busy. For devices on the NVMe
                        // route, sIsLockSet passes ErrorCode by reference, so the code may come
                        // from that status query.
                        var additionalMsg = string.Empty;

                        if (ErrorCode != 0)
                        {
                            additionalMsg = "-Error code:" + ErrorCode.ToString();
                        }

                        if (!string.IsNullOrEmpty(ErrorMessage))
                        {
                            additionalMsg = $"{additionalMsg}-{ErrorMessage}";
                        }

                        if (passHasGoogleData == true)
                        {
                            parameters.Add(EventParameter.Result, Result.GoogleLockFail);
                            parameters.Add(EventParameter.Reason, "Google Lock" + additionalMsg);
                        }
                        else
                        {
                            parameters.Add(EventParameter.Result, Result.LockFail);
                            parameters.Add(EventParameter.Reason, "Lock" + additionalMsg);
                        }
                        userProp[UserProperty.ModelName] = modelName;
                        GA4tracker.trackEventAsync(EventName.DiskLockResult, ref parameters, userProp);
                    }

                    // The rescan is queued through the dispatcher at Background priority. The same
                    // call is made again after the finish event, so ReScanDrive_Click runs twice
                    // on this path.
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new DispatcherOperationCallback((unused) =>
                    {
                        ReScanDrive_Click(null, null);
                        return null;
                    }), null);

                    // The finish event label is the running assembly version, a dash, and the disk
                    // label text.
                    Version Version_Current = Assembly.GetExecutingAssembly().GetName().Version;

                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskLock_Finish, Version_Current.ToString() + "-" + TBDiskLabel.Text, null);
                    AppLog.LogCrash(WhatEvent.Func_DiskLock_Finish);

                    this.Dispatcher.Invoke(DispatcherPriority.Background, new DispatcherOperationCallback((unused) =>
                    {
                        ReScanDrive_Click(null, null);
                        return null;
                    }), null);
                }
                else 
                {
                    deviceRing.IsActive = false;

                    if (PWBox.Password != ConfirmPWBox.Password)
                    {
                        MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, imagePath: "/Images/ic_log_info.png", contentText: Win_Elite_App.Resources.Resources.MSG_PasswordNotMatch);
                    }
                    else
                    {
                        MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, imagePath: "/Images/ic_log_info.png", contentText: Win_Elite_App.Resources.Resources.MSG_PWLimition);
                    }
                }
            }
            else
            {
                // The serial is read from the selectedDiskIndex row, the address from emailAdr,
                // the code from OTP and the password from PWBox. Registration is attempted only
                // after the connection check, so with no connection bRegister stays false.
                var sn = DiskList[selectedDiskIndex][6];
                var email = emailAdr.Text;
                var otp = this.OTP;
                var otpPassword = PWBox.Password;

                mainGrid.IsEnabled = false;

                bool connected = await System.Threading.Tasks.Task.Run(() =>
                {
                    return OTPFunctions.ConnectionExists();
                });

                bool bRegister = false;

                if (connected == true)
                {
                    bRegister = await System.Threading.Tasks.Task.Run(() =>
                    {
                        return OTPFunctions.registerData(sn, email, otp, otpPassword);
                    });
                }

                mainGrid.IsEnabled = true;
                deviceRing.IsActive = false;

                // On success the user is asked to reinsert the disk, a rescan is queued and the
                // OTP result event is sent.
                if (bRegister == true)
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, imagePath: "/Images/ic_log_success.png", contentText: Win_Elite_App.Resources.Resources.Reinsert);

                    this.Dispatcher.Invoke(DispatcherPriority.Background, new DispatcherOperationCallback((unused) =>
                    {
                        ReScanDrive_Click(null, null);
                        return null;
                    }), null);

                    parameters.Add(EventParameter.Result, Result.OTPComplete);
                    GA4tracker.trackEventAsync(EventName.OTPResult, ref parameters, null);
                }
                else
                {
                    // On failure the code entry is reset so the user can ask for a new code. The
                    // timer stops, the countdown is hidden, the send and resend buttons are
                    // enabled, and all six code boxes and validationCode are cleared.
                    countDownTimer.Stop();
                    sendBtn.IsEnabled = true;

                    CountDownLabel.Visibility = Visibility.Hidden;

                    ResendBtn.Content = Win_Elite_App.Resources.Resources.LResend;

                    ResendBtn.IsEnabled = true;

                    Validationcode1.Text = Validationcode2.Text = Validationcode3.Text = Validationcode4.Text = Validationcode5.Text = Validationcode6.Text = "";
                    this.validationCode = "";

                    // The message tells a failed registration apart from a missing connection;
                    // both end with the request to validate again.
                    string message = connected ? Win_Elite_App.Resources.Resources.LFailed + Win_Elite_App.Resources.Resources.MSG_ValidationAgain : Win_Elite_App.Resources.Resources.MSG_PleaseCheckInternetConnection + Win_Elite_App.Resources.Resources.MSG_ValidationAgain;
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, imagePath: "/Images/ic_log_fail.png", contentText: message);
                }
            }
        }

        /// <summary>
        /// Click handler for the lock button, whose label decides the step. If the label reads the
        /// localized Next text, the page goes to the e-mail step; if it reads the Lock Disk text,
        /// the lock runs through SetPWBtn_Click with isOTP false. A label matching neither does
        /// nothing. Because the match is on localized text, the label and the resource strings must
        /// come from the same culture.
        /// </summary>
        private void SetPWBtn_Click_1(object sender, RoutedEventArgs e)
        {
            if (DiskLockRules.IsValidNewPassword(PWBox.Password, ConfirmPWBox.Password)) 
            {
                if (LockButton.Content.ToString() == Win_Elite_App.Resources.Resources.LNext)
                {
                    ShowPageState((int)PageState.EmailValidationState);
                }
                else if (LockButton.Content.ToString() == Win_Elite_App.Resources.Resources.LLock_Disk)
                {
                    SetPWBtn_Click();
                }
            }
            else
            {
                // An invalid password is explained as in SetPWBtn_Click: a mismatch is reported
                // first, otherwise the rule-limit message.
                if (PWBox.Password != ConfirmPWBox.Password)
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, imagePath: "/Images/ic_log_info.png", contentText: Win_Elite_App.Resources.Resources.MSG_PasswordNotMatch);
                }
                else
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, imagePath: "/Images/ic_log_info.png", contentText: Win_Elite_App.Resources.Resources.MSG_PWLimition);
                }
            }
        }

        /// <summary>
        /// Checks a device name against five fixed names, ignoring case but requiring an exact
        /// match; one of the names has two spaces. Any other spacing or extra text returns false,
        /// and a null name throws on ToLower.
        /// </summary>
        bool bIsSCSIDevice(string Name)
        {
            //Check if it is SCSI Device            
            if (Name.ToLower() == "storejet usb device" ||
                Name.ToLower() == "storejet transcend usb device" ||
                Name.ToLower() == "storejet  scsi disk device" ||
                Name.ToLower() == "storejet transcend scsi disk device" ||
                Name.ToLower() == "storejet scsi disk device")
            {
                return true;
            }
            return false;
        }

        // Use this function to check if HDD is locked  / Unlock
        string sIsLockSet(bool doLock)
        {
            // Reads the selected drive's security status, sets isPWExpired, isLock and isLockSet,
            // and returns a text built from the model in DiskList column 1. It returns No Device
            // when nothing is selected. When a password is set, it returns password is set, please
            // reinsert it. if the drive is unlocked and doLock is true, password is set, but wrong
            // password. if the drive is locked and doLock is false, and unlock with password in
            // every other case. With no password and an unlocked drive it returns password
            // removed, and otherwise an empty string.
            byte[] Data = new byte[512];
            driveListIndex = DriveListBox.SelectedIndex;
            if (driveListIndex == -1)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, imagePath: "/Images/ic_log_info.png", contentText: Win_Elite_App.Resources.Resources.LnotSelected);
                return "No Device";
            }

            // The loop only acts on the row whose index equals the selection, so an index at or
            // past DiskList.Count falls through to the empty result.
            for (int i = 0; i < DiskList.Count; i++)
            {
                if (driveListIndex == i)
                {
                    ATAapi.SCSI_GetDiskIDInfo(DiskList[i][0], ref Data);
                    string strModelName = "";

                    // The model string sits in bytes 54 to 93 of the identify block, words 27 to
                    // 46, and each word holds its two characters in swapped order. The loop
                    // therefore takes pos+1 before pos, over 20 pairs for 40 characters. Trimming
                    // and removing nulls and spaces turns ESD 310C into ESD310C before the name
                    // checks.
                    for (int pos = 54; pos < 93; pos += 2)
                    {
                        strModelName += Convert.ToString((Char)Data[pos + 1]) + Convert.ToString((Char)Data[pos]);
                    }
                    strModelName = strModelName.Trim().Replace("\0", "").Replace(" ", "");

                    // Models containing esd or storejet, and device names accepted by
                    // bIsSCSIDevice, read their status from Data[256], the low byte of identify
                    // word 128. Every other device takes the NVMe vendor command branch.
                    if (strModelName.ToLower().Contains("esd") ||
                        strModelName.ToLower().Contains("storejet") ||
                        bIsSCSIDevice(DiskList[i][5]))
                    {
                        //Expired PW = Data[256] bit4 39h Expired password
                        if ((Data[256] & 16) > 0)
                        {
                            isPWExpired = true;
                        }
                        else
                        {
                            isPWExpired = false;
                        }

                        //HDD Locked = Data[256] bit2 4Fh Locked hard disk                            
                        if ((Data[256] & 4) > 0)
                        {
                            isLock = true;
                        }
                        else
                        {
                            isLock = false;
                        }

                        //PW is set = Data[256] bit1 Password is set
                        if ((Data[256] & 2) > 0)
                        {
                            isLockSet = true;

                            // The text depends on the requested direction. After a lock (doLock
                            // true), an unlocked drive with a password is the expected outcome.
                            // After an unlock (doLock false), a drive still locked means the
                            // password was rejected.
                            if (isLock == false && doLock == true)
                            {
                                return (DiskList[i][1] + " password is set, please reinsert it.");
                            }
                            else if (isLock == true && doLock == false)
                            {
                                return (DiskList[i][1] + " password is set, but wrong password.");
                            }
                            return (DiskList[i][1] + " unlock with password");
                        }
                        else
                        {
                            isLockSet = false;
                            // isLockSet was just cleared, so this test reduces to isLock being
                            // false. A locked drive without the password bit returns nothing here,
                            // and the method ends with an empty string.
                            if (isLock == false && isLockSet == false)
                            {
                                return (DiskList[i][1] + " password removed");
                            }
                        }
                    }
                    else // NVMe Device
                    {
                        // This route opens a handle on the device path and sends the vendor
                        // command with namespace 0 into a 512-byte input buffer, closing the
                        // handle before the buffer is read. ErrorCode is passed by reference, so
                        // this query can replace the code a caller reports afterwards. The status
                        // byte is Buffer_In[9], with the same bit layout as Data[256] on the ATA
                        // route.
                        string strPath = DiskList[i][0];
                        NVME.NVMECmd _nvmeModule = new NVME.NVMECmd();
                        int nsid = 0;
                        byte[] Buffer_In = new byte[512];
                        byte[] Buffer_Out = new byte[16];
                        Common_Function commonFunc = new Common_Function();
                        IntPtr Handle = commonFunc.Create_Handle(strPath);
                        _nvmeModule.Nvme_Send_CommandVendor(Handle, nsid, ref Buffer_In, ref Buffer_Out, ref ErrorCode);
                        commonFunc.closeHandle(Handle);

                        //Expired PW = Buffer_In[9] bit4 39h Expired password
                        if ((Buffer_In[9] & 16) > 0)
                        {
                            isPWExpired = true;
                        }
                        else
                        {
                            isPWExpired = false;
                        }

                        //HDD Locked = Buffer_In[9] bit2 4Fh Locked hard disk
                        if ((Buffer_In[9] & 4) > 0)
                        {
                            isLock = true;
                        }
                        else
                        {
                            isLock = false;
                        }

                        //PW is set = Buffer_In[9] bit1 Password is set
                        if ((Buffer_In[9] & 2) > 0)
                        {
                            isLockSet = true;

                            if (isLock == false && doLock == true)
                            {
                                return (DiskList[i][1] + " password is set, please reinsert it.");
                            }
                            else if (isLock == true && doLock == false)
                            {
                                return (DiskList[i][1] + " password is set, but wrong password.");
                            }
                            return (DiskList[i][1] + " unlock with password");
                        }
                        else
                        {
                            isLockSet = false;
                            if (isLock == false && isLockSet == false)
                            {
                                return (DiskList[i][1] + " password removed");
                            }
                        }
                    }
                }
            }
            // Reached when no row matches the selection, or when a drive reports locked without
            // the password bit.
            return "";
        }

        /// <summary>
        /// Gathers what the unlock page needs: whether the AWS_api lookup for the list-box row's
        /// serial returns records, and the OTP records for the serial of the selectedDiskIndex row.
        /// The results go into fields rather than controls, so LoadAndShowUnlockPage can drop them
        /// if a newer load has started.
        /// </summary>
        private async Task LoadUnlockPageInfoAsync()
        {
            int selectedDriveIndex = DriveListBox.SelectedIndex;
            // Returns without touching the stored fields when either index is out of range, so
            // earlier unlockInfo values remain. The caller's serial comparison then decides
            // whether they still apply.
            if (selectedDriveIndex < 0 || selectedDriveIndex >= DiskList.Count || selectedDiskIndex >= DiskList.Count)
            {
                return;
            }

            string awsSN = DiskList[selectedDriveIndex][6];
            string sn = DiskList[selectedDiskIndex][6];

            // Both lookups start before either is awaited, so they run in parallel on the thread
            // pool. Each catches its own exceptions, so a failure reads as no data: false for the
            // AWS_api lookup and null for the OTP query. The AWS_api query runs only when
            // CheckWebConnection returns true.
            Task<bool> googleTask = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    return MainWindow.CheckWebConnection() && AWS_api.QuerySN(awsSN).Length > 0;
                }
                catch (Exception)
                {
                    return false;
                }
            });

            Task<List<JsonData>> otpTask = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    return OTPFunctions.queryData(sn);
                }
                catch (Exception)
                {
                    return null;
                }
            });

            bool hasGoogleData = await googleTask;
            List<JsonData> otpDatas = await otpTask;
            // OTP data counts only when at least one record exists and the first record has an
            // e-mail address.
            bool hasOTPData = otpDatas != null && otpDatas.Count > 0 && otpDatas[0].email != null;

            // The records are kept for the forgotten-password e-mail check.
            returnJsonData = otpDatas;

            // The serial is stored with the flags so the caller can check that they belong to the
            // disk selected when the results are shown.
            unlockInfoSN = sn;
            unlockInfoHasGoogle = hasGoogleData;
            unlockInfoHasOTP = hasOTPData;
        }

        /// <summary>
        /// Shows the Google message and button together, or collapses both so they take no space.
        /// The forgotten-password button takes one of two margins depending on whether the Google
        /// button is shown. Without OTP data that button is Hidden rather than Collapsed, so it
        /// keeps its place in the layout.
        /// </summary>
        private void ApplyUnlockPageButtons(bool hasGoogleData, bool hasOTPData)
        {
            GoogleUnlockMessage.Visibility = hasGoogleData ? Visibility.Visible : Visibility.Collapsed;
            ButtonGoogleUnlockPW.Visibility = hasGoogleData ? Visibility.Visible : Visibility.Collapsed;

            if (hasGoogleData == true)
            {
                ButtonForgetPW.Margin = new Thickness(94, 402, 436, 0);
            }
            else
            {
                ButtonForgetPW.Margin = new Thickness(276, 402, 254, 0);
            }

            if (hasOTPData == true)
            {
                Validationcode1_ForgetPW.Focus();
                ButtonForgetPW.Visibility = Visibility.Visible;
                ButtonForgetPW.IsEnabled = true;
            }
            else
            {
                ButtonForgetPW.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Each call takes a new version number, and after the await a call only goes on if no
        /// newer call has started. For example, a load for one disk gets 3, the user switches disk
        /// and a second load gets 4. When load 3 finishes it returns at once, leaving the loading
        /// flag, the ring and the hidden grid to load 4.
        /// </summary>
        private async void LoadAndShowUnlockPage()
        {
            int version = ++unlockPageQueryVersion;
            unlockPageLoading = true;
            // The unlock grid is hidden during the lookup so buttons from an earlier disk are not
            // shown.
            UnLockPWGrid.Visibility = Visibility.Hidden;
            deviceRing.IsActive = true;

            await LoadUnlockPageInfoAsync();

            if (version != unlockPageQueryVersion)
            {
                return;
            }

            unlockPageLoading = false;
            deviceRing.IsActive = false;

            // If the page left the unlock state while the lookup ran, nothing is shown; the
            // loading flag and ring are already cleared by then.
            if (nowPageState != (int)PageState.UnLockPWState)
            {
                return;
            }

            // Each button flag is kept only when the stored serial matches the disk now selected;
            // otherwise both are off. This covers a lookup that returned early for an out-of-range
            // index while the fields still held an earlier disk's results.
            bool hasCurrentDeviceData = DiskList.Count > 0 &&
                selectedDiskIndex < DiskList.Count &&
                unlockInfoSN == DiskList[selectedDiskIndex][6];

            ApplyUnlockPageButtons(
                hasCurrentDeviceData && unlockInfoHasGoogle,
                hasCurrentDeviceData && unlockInfoHasOTP);

            UnLockPWGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Unlocks the selected disk with the typed password, or with AWSPassword in Google mode,
        /// and optionally disables the password afterwards. It then reads the status back to report
        /// success or a wrong password. A typed password needs at least 4 characters; Google mode
        /// skips the length check.
        /// </summary>
        private async void ButtonUnlockPW_Click(object sender, RoutedEventArgs e)
        {
            System.Reflection.Assembly Version_Assembly = System.Reflection.Assembly.GetExecutingAssembly();
            Version Version_Current = Version_Assembly.GetName().Version;
            deviceRing.IsActive = true;

            if (UseGoogleUnlock == true || PWBoxUnlockPW.Password.Length > 3)
            {
                // The disable choice and the row values are read here, before any await, so the
                // flow keeps acting on the same device and options while commands run.
                var fDisable = UnlockWithDisable.IsChecked.Value;
                driveListIndex = DriveListBox.SelectedIndex;
                if (driveListIndex == -1 || driveListIndex >= DiskList.Count)
                {
                    deviceRing.IsActive = false;
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, imagePath: "/Images/ic_log_info.png", contentText: Win_Elite_App.Resources.Resources.LnotSelected);
                    return;
                }

                var bUseGoogleUnlock = UseGoogleUnlock;
                var typedPassword = PWBoxUnlockPW.Password;
                string password = bUseGoogleUnlock == true ? AWSPassword : typedPassword;
                string devicePath = DiskList[driveListIndex][0];
                var isNVMe_B = (DiskList[driveListIndex][4] == "NVMe");


                // awsSN comes from the list-box row and keys the AWS_api records. sn, the model
                // and the hint come from the selectedDiskIndex row and key the attempt counter,
                // the registry and the OTP data.
                var awsSN = DiskList[driveListIndex][6];
                var sn = DiskList[selectedDiskIndex][6];
                var modelName = DiskList[selectedDiskIndex][1];
                var diskLabelText = TBDiskLabel.Text;
                var lockHintText = LockHintText;

                //Disk Unlock
                BeforeStatus = NowStatus;
                ClickBtn = "UnlockBtn";

                ((App)Application.Current).Copying = true;

                PWBoxUnlockPW.IsEnabled = false;
                ButtonUnlockPW.IsEnabled = false;
                mainGrid.IsEnabled = false;

                if (bUseGoogleUnlock == true)
                {
                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleDiskUnLock, null, null);
                    AppLog.LogCrash(WhatEvent.Func_GoogleDiskUnLock);

                    parameters.Add(EventParameter.Value, Value.DiskLock);
                    parameters.Add(EventParameter.Action, DiskAction.GoogleUnlock);
                }
                else
                {
                    Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskUnLock, null, null);
                    AppLog.LogCrash(WhatEvent.Func_DiskUnLock);

                    parameters.Add(EventParameter.Value, Value.DiskLock);
                    parameters.Add(EventParameter.Action, DiskAction.Unlock);
                }
                GA4tracker.trackEventAsync(EventName.CommonAction, ref parameters, null);

                // RunDiskCommandAsync is given the unlock delegate and a name. This result drives
                // the first events, but the final outcome is decided later by reading the drive
                // status.
                bool unlockFinish = await RunDiskCommandAsync(() =>
                {
                    return SetDiskUnLockCore(0, password, devicePath, isNVMe_B);
                }, "SetDiskUnLock");

                if (unlockFinish == true)
                {
                    if (bUseGoogleUnlock == true)
                    {
                        parameters.Add(EventParameter.Result, Result.GoogleUnlockComplete);
                    }
                    else
                    {
                        // The finish event goes only to typed-password unlocks; the Google path
                        // records only the GA4 result.
                        Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskUnLock_Finish, Version_Current.ToString() + "-" + diskLabelText, null);
                        parameters.Add(EventParameter.Result, Result.UnlockComplete);
                    }
                    userProp[UserProperty.ModelName] = modelName;
                    GA4tracker.trackEventAsync(EventName.DiskLockResult, ref parameters, userProp);
                    AppLog.LogCrash(WhatEvent.Func_DiskUnLock_Finish);
                }
                else
                {
                    // Built as in the lock flow, for example Unlock-Error code:5-busy.
                    var additionalMsg = string.Empty;

                    if (ErrorCode != 0)
                    {
                        additionalMsg = "-Error code:" + ErrorCode.ToString();
                    }

                    if (!string.IsNullOrEmpty(ErrorMessage))
                    {
                        additionalMsg = $"{additionalMsg}-{ErrorMessage}";
                    }

                    if (bUseGoogleUnlock == true)
                    {
                        parameters.Add(EventParameter.Result, Result.GoogleUnlockFail);
                        parameters.Add(EventParameter.Reason, "Google Unlock" + additionalMsg);
                    }
                    else
                    {
                        parameters.Add(EventParameter.Result, Result.UnlockFail);
                        parameters.Add(EventParameter.Reason, "Unlock" + additionalMsg);
                    }
                    userProp[UserProperty.ModelName] = modelName;
                    GA4tracker.trackEventAsync(EventName.DiskLockResult, ref parameters, userProp);
                }

                // Disabling runs whether or not the unlock step reported success, using the same
                // password and device. Only the typed path checks its result and sends a finish
                // event.
                if (fDisable == true)
                {
                    if (bUseGoogleUnlock == true)
                    {
                        Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleUnbind, null, null);
                        AppLog.LogCrash(WhatEvent.Func_GoogleUnbind);
                        await RunDiskCommandAsync(() =>
                        {
                            return SetDiskDisablePWCore(0, password, devicePath, isNVMe_B);
                        }, "SetDiskDisablePW");
                    }
                    else
                    {
                        AppLog.LogCrash(WhatEvent.Func_DiskDisablePW);
                        bool disableFinish = await RunDiskCommandAsync(() =>
                        {
                            return SetDiskDisablePWCore(0, password, devicePath, isNVMe_B);
                        }, "SetDiskDisablePW");

                        if (disableFinish == true)
                        {
                            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskDisablePW_Finish, Version_Current.ToString() + "-" + diskLabelText, null);
                            AppLog.LogCrash(WhatEvent.Func_DiskDisablePW_Finish);
                        }
                    }

                    // When disabling, the AWS_api record for awsSN is also removed on both paths,
                    // using the e-mail of its first record. If no records exist, null is returned
                    // and no event is sent. A successfully result sends the finish event, and only
                    // an exception sends the fail event.
                    AWSSN = awsSN;
                    try
                    {
                        var result = await System.Threading.Tasks.Task<string>.Run(() =>
                        {
                            var resultTemp = AWS_api.QuerySN(awsSN);
                            if (resultTemp.Length == 0)
                            {
                                return null;
                            }
                            return AWS_api.RemoveData(awsSN, resultTemp[0]["email"]);
                        });

                        if (result == "successfully")
                        {
                            Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleUnbind_Finish, Version_Current.ToString() + "-" + diskLabelText, null);
                            AppLog.LogCrash(WhatEvent.Func_GoogleUnbind_Finish);
                        }
                    }
                    catch (Exception)
                    {
                        Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_GoogleUnbind_Fail, Version_Current.ToString() + "-" + diskLabelText, null);
                        AppLog.LogCrash(WhatEvent.Func_GoogleUnbind_Fail);
                    }
                }

                // Input and the App Copying flag are restored before the status check.
                PWBoxUnlockPW.IsEnabled = true;
                ButtonUnlockPW.IsEnabled = true;
                ((App)Application.Current).Copying = false;


                // If the disk list is empty or the selected row is gone after the commands, the UI
                // is reset and the flow ends without reading status, counting attempts or
                // rescanning.
                if (DiskList.Count == 0 || selectedDiskIndex >= DiskList.Count)
                {
                    mainGrid.IsEnabled = true;
                    mainGrid.Opacity = 1;
                    deviceRing.IsActive = false;
                    UseGoogleUnlock = false;
                    return;
                }

                // ReturnBtn_Click runs through the dispatcher before the status is read.
                this.Dispatcher.Invoke(DispatcherPriority.Background, new DispatcherOperationCallback((unused) =>
                {
                    ReturnBtn_Click(null, null);
                    return null;
                }), null);

                //Check Lock status
                if (sIsLockSet(false).Contains(" password is set,"))
                {
                    // With doLock false, " password is set," matches only when the drive still
                    // reports locked with a password, meaning the unlock was refused. If the
                    // expired bit was set by that same read, the retry message is shown.
                    if (isPWExpired == true)
                    {
                        if (bUseGoogleUnlock == true)
                        {
                            parameters.Add(EventParameter.Result, Result.GoogleUnlockFail);
                            parameters.Add(EventParameter.Reason, "Google Unlock-" + Win_Elite_App.Resources.Resources.MSG_ErrorPasswordRetry);
                        }
                        else
                        {
                            parameters.Add(EventParameter.Result, Result.UnlockFail);
                            parameters.Add(EventParameter.Reason, "Unlock-" + Win_Elite_App.Resources.Resources.MSG_ErrorPasswordRetry);
                        }
                        userProp[UserProperty.ModelName] = modelName;
                        GA4tracker.trackEventAsync(EventName.DiskLockResult, ref parameters, userProp);

                        MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, imagePath: "/Images/ic_log_fail.png", contentText: Win_Elite_App.Resources.Resources.MSG_ErrorPasswordRetry);
                    }
                    else
                    {
                        // The refusal count is kept per serial in global_var.unLockCountDict: 0
                        // becomes 1 on the first refusal and 1 becomes 2 on the next. The new
                        // count is shown through MSG_attempts_remind.
                        int attemps = 0;
                        if (global_var.unLockCountDict.ContainsKey(sn))
                        {
                            attemps = global_var.unLockCountDict[sn];
                        }
                        attemps++;
                        if (global_var.unLockCountDict.ContainsKey(sn))
                        {
                            global_var.unLockCountDict[sn] = attemps;
                        }
                        else
                        {
                            global_var.unLockCountDict.Add(sn, attemps); //adding
                        }

                        var remind = string.Format(Win_Elite_App.Resources.Resources.MSG_attempts_remind, attemps);

                        MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, imagePath: "/Images/ic_log_fail.png", contentText: Win_Elite_App.Resources.Resources.MSG_PasswordDoesNotMatch + "\n" + remind);
                    }
                }
                else
                {
                    // Every other status, including an empty string, is treated as unlocked. The
                    // registry hint and OTP record are removed only when disabling with a
                    // non-empty hint, while the attempt count for the serial is cleared in either
                    // case.
                    if (fDisable == true && lockHintText != "")
                    {
                        Common_Function commonFunc = new Common_Function();
                        commonFunc.removeRegistryValue(sn);
                        await System.Threading.Tasks.Task.Run(() => { return OTPFunctions.removeData(sn, null); });
                    }

                    global_var.unLockCountDict.Remove(sn);

                    if (bUseGoogleUnlock == true)
                    {
                        parameters.Add(EventParameter.Result, Result.GoogleUnlockComplete);
                    }
                    else
                    {
                        Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskUnLock_Finish, Version_Current.ToString() + "-" + diskLabelText, null);
                        parameters.Add(EventParameter.Result, Result.UnlockComplete);
                    }
                    userProp[UserProperty.ModelName] = modelName;
                    GA4tracker.trackEventAsync(EventName.DiskLockResult, ref parameters, userProp);

                    // When the password stays enabled and exactly one OTP record exists, that
                    // record is registered again with the same e-mail and code plus the password
                    // just used. With zero or several records, nothing is re-registered.
                    if (fDisable == false)
                    {
                        List<JsonData> otpDatas = await System.Threading.Tasks.Task.Run(() => { return OTPFunctions.queryData(sn); });
                        if (otpDatas != null && otpDatas.Count == 1)
                        {
                            JsonData otpData = otpDatas[0];

                            await System.Threading.Tasks.Task.Run(() =>
                            {
                                return OTPFunctions.registerData(sn, otpData.email, otpData.otpCode, password);
                            });
                        }
                    }

                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, imagePath: "/Images/ic_log_success.png", contentText: Win_Elite_App.Resources.Resources.LUnlockDisk + ": " + Win_Elite_App.Resources.Resources.LDone);
                }

                // A rescan is queued, the UI restored, Google mode turned off and
                // global_var.bUnlockOrDisable set, on both the refused and the successful path.
                this.Dispatcher.Invoke(DispatcherPriority.Background, new DispatcherOperationCallback((unused) =>
                {
                    ReScanDrive_Click(null, null);
                    return null;
                }), null);

                mainGrid.IsEnabled = true;
                mainGrid.Opacity = 1;
                deviceRing.IsActive = false;
                UseGoogleUnlock = false;
                global_var.bUnlockOrDisable = true;
            }
            else
            {
                // Reached when Google mode is off and the typed password has 3 or fewer
                // characters.
                deviceRing.IsActive = false;
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, imagePath: "/Images/ic_log_info.png", contentText: Win_Elite_App.Resources.Resources.MSG_PWLimition);
            }
        }
    }
}
