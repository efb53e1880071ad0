using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Win_Elite_App.Properties;
using Win_Elite_App.Resources;

namespace Win_Elite_App.Pages.Disklock
{
	public partial class DiskLockPg : System.Windows.Controls.UserControl, System.Windows.Markup.IStyleConnector
	{
		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target) {
			if (connectionId == 1) {
				EventSetter eventSetter = new EventSetter();
				eventSetter.Event = System.Windows.UIElement.PreviewMouseLeftButtonUpEvent;
				eventSetter.Handler = new MouseButtonEventHandler(this.DiskTabLeftMouseUp);
				((global::System.Windows.Style)(target)).Setters.Add(eventSetter);
			}
		}

		public class DiskDrive
		{
			public string str_Drive {
				get;
				set;
			}

			public string driveName {
				get;
				set;
			}
		}

		private async Task UnlockOTP(string password) {
			Assembly executingAssembly = Assembly.GetExecutingAssembly();
			Version version = executingAssembly.GetName().Version;
			if (password == null || password.Length <= 3)
			{
				MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.MSG_PWLimition);
				return;
			}
			this.driveListIndex = this.DriveListBox.SelectedIndex;
			if (this.driveListIndex == -1 || this.driveListIndex >= this.DiskList.Count)
			{
				MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_info.png", Win_Elite_App.Resources.Resources.LnotSelected);
				return;
			}
			string devicePath   = this.DiskList[this.driveListIndex][0];
			bool isNVMe         = (this.DiskList[this.driveListIndex][4] == "NVMe");
			string serialNumber = this.DiskList[this.selectedDiskIndex][6];
			string modelName    = this.DiskList[this.selectedDiskIndex][1];
			string diskLabel    = this.TBDiskLabel.Text;
			JsonData usedData   = this.selectedJsonData;
			this.nowPageState = (int)PageState.UnLockPWState;
			this.BeforeStatus = this.NowStatus;
			this.ClickBtn     = "UnlockBtn";
			((App)Application.Current).Copying = true;
			this.mainGrid.IsEnabled      = false;
			this.deviceRing.IsActive     = true;
			Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskUnLock, null, null);
			AppLog.LogCrash(WhatEvent.Func_DiskUnLock);
			this.parameters.Add(EventParameter.Value, Value.DiskLock);
			this.parameters.Add(EventParameter.Action, DiskAction.Unlock);
			GA4tracker.trackEventAsync(EventName.CommonAction, ref this.parameters, null);
			bool unlocked = await this.RunDiskCommandAsync(() => this.SetDiskUnLockCore(0, password, devicePath, isNVMe), "SetDiskUnLock(OTP)");
			if (unlocked)
			{
				Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskUnLock_Finish, version.ToString() + "-" + diskLabel, null);
				this.parameters.Add(EventParameter.Result, Result.UnlockComplete);
				this.userProp[UserProperty.ModelName] = modelName;
				GA4tracker.trackEventAsync(EventName.DiskLockResult, ref this.parameters, this.userProp);
				AppLog.LogCrash(WhatEvent.Func_DiskUnLock_Finish);
			}
			else
			{
				string text = string.Empty;
				if (this.ErrorCode != 0)
				{
					text = "-Error code:" + this.ErrorCode.ToString();
				}
				if (!string.IsNullOrEmpty(this.ErrorMessage))
				{
					text = text + "-" + this.ErrorMessage;
				}
				this.parameters.Add(EventParameter.Result, Result.UnlockFail);
				this.parameters.Add(EventParameter.Reason, "Unlock" + text);
				this.userProp[UserProperty.ModelName] = modelName;
				GA4tracker.trackEventAsync(EventName.DiskLockResult, ref this.parameters, this.userProp);
			}
			((App)Application.Current).Copying = false;
			this.mainGrid.IsEnabled      = true;
			this.mainGrid.Opacity        = 1.0;
			this.deviceRing.IsActive     = false;
			if (this.DiskList.Count == 0 || this.selectedDiskIndex >= this.DiskList.Count)
			{
				return;
			}
			this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Windows.Threading.DispatcherOperationCallback(_ => {
				this.ReturnBtn_Click(null, null);
				return null;
			}), null);
			if (this.sIsLockSet(false).Contains(" password is set,")) {
				if (this.isPWExpired)
				{
					this.parameters.Add(EventParameter.Result, Result.UnlockFail);
					this.parameters.Add(EventParameter.Reason, "Unlock-" + Win_Elite_App.Resources.Resources.MSG_ErrorPasswordRetry);
					this.userProp[UserProperty.ModelName] = modelName;
					GA4tracker.trackEventAsync(EventName.DiskLockResult, ref this.parameters, this.userProp);
					MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_ErrorPasswordRetry);
				}
				else
				{
					int num2 = 0;
					if (global_var.unLockCountDict.ContainsKey(serialNumber))
					{
						num2 = global_var.unLockCountDict[serialNumber];
					}
					num2++;
					if (global_var.unLockCountDict.ContainsKey(serialNumber))
					{
						global_var.unLockCountDict[serialNumber] = num2;
					}
					else
					{
						global_var.unLockCountDict.Add(serialNumber, num2);
					}
					if (usedData != null)
					{
						await Task.Run<bool>(() => OTPFunctions.removeData(usedData.SN, usedData.email));
						this.unlockInfoHasOTP = (this.returnJsonData != null && this.returnJsonData.Any(x => !ReferenceEquals(x, usedData) && !string.IsNullOrEmpty(x.email)));
					}
					string message = string.Format(Win_Elite_App.Resources.Resources.MSG_ForgetPW_Fail, usedData?.createAt.ToString() ?? "");
					MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", message);
					this.ShowPageState((int)PageState.UnLockPWState);
				}
			}
			else
			{
				Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_DiskUnLock_Finish, version.ToString() + "-" + diskLabel, null);
				this.parameters.Add(EventParameter.Result, Result.UnlockComplete);
				this.userProp[UserProperty.ModelName] = modelName;
				GA4tracker.trackEventAsync(EventName.DiskLockResult, ref this.parameters, this.userProp);
				MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_success.png", Win_Elite_App.Resources.Resources.LUnlockDisk + ": " + Win_Elite_App.Resources.Resources.LDone);
			}
			this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Windows.Threading.DispatcherOperationCallback(_ => {
				this.ReScanDrive_Click(null, null);
				return null;
			}), null);
			global_var.bUnlockOrDisable = true;
		}
		
		private enum DeviceState
		{
			PhysicalDrive,
			ModelName,
			LockState,
			PWVaildState,
			NVMeDevice,
			wmi_Device_Caption,
			SerialNumber,
			NeedtoUpdateFW
		}
		private enum OTPType
		{
			FirstTime = 1,
			ForgetPW = 2,
			Bind = 3
		}
		private enum PageState
		{
			FirstState,
			NoDeivceState,
			LockedState,
			SetPWState,
			UnLockPWState,
			ModifyPWState,
			DisablePWState,
			ASMHintState,
			EmailValidationState,
			ForgetPWState,
			ValidationState,
			SkipState,
			EmailCheck
		}
		private enum SecurityErase
		{
			SecurityErase_byUser,
			SecurityErase_byMaster
		}
		private enum Pages
		{
			ForgetPasswordPage = PageState.ForgetPWState,
			OTPPage = PageState.ValidationState,
			ReInsertPage = PageState.SkipState
		}
		private enum PageStateDef
		{
			STATE_OTB_AWS_FORGETPW_START = PageState.ForgetPWState,
			STATE_OTB_AWS_EMAIL_CHECK = PageState.ValidationState
		}

		/// <summary>
		/// Shows the grid of one page state (numbered as PageState) and collapses all the others.
		/// State 9 shows the e-mail check until a forgotten-password mail has gone to a checked
		/// address, then the code page. Entering state 4 drops that address and loads the unlock
		/// page's options before the page shows.
		/// </summary>
		private void ShowPageState(int state)
		{
			nowPageState = state;
			if (state == (int)PageState.UnLockPWState)
			{
				selectedJsonData = null;
			}
			bool mailSent = selectedJsonData != null;
			Func<bool, Visibility> show = visible => visible ? Visibility.Visible : Visibility.Collapsed;
			FirstGrid.Visibility = disklockGrid.Visibility = show(state == (int)PageState.FirstState);
			DeviceInsertGrid.Visibility = show(state == (int)PageState.NoDeivceState);
			LockedGrid.Visibility = show(state == (int)PageState.LockedState);
			SetPWGrid.Visibility = show(state == (int)PageState.SetPWState);
			UnLockPWGrid.Visibility = show(state == (int)PageState.UnLockPWState);
			ModifyPWGrid.Visibility = show(state == (int)PageState.ModifyPWState);
			DisablePWGrid.Visibility = show(state == (int)PageState.DisablePWState);
			ASMHintGrid.Visibility = show(state == (int)PageState.ASMHintState);
			EmailAuthGrid.Visibility = show(state == (int)PageState.EmailValidationState);
			ForgetPWGrid.Visibility = show(state == (int)PageState.ForgetPWState && mailSent);
			ValidationGrid.Visibility = show(state == (int)PageState.ValidationState);
			EmailCheckGrid.Visibility = show(state == (int)PageState.EmailCheck || (state == (int)PageState.ForgetPWState && !mailSent));
			if (state == (int)PageState.UnLockPWState)
			{
				LoadAndShowUnlockPage();
			}
			else if (state == (int)PageState.ASMHintState)
			{
				ChangeModel(asm_selectedDiskIndex);
			}
		}

		private void ReScanDrive_Click(object sender, RoutedEventArgs e)
		{
			if (global_var.isEliteToolBusy == false)
			{
				global_var.isEliteToolBusy = true;
				AppLog.LogCrash("\r\n" + "ReScan Event" + "----------");
				RescanDrive();
				global_var.isEliteToolBusy = false;
			}
		}

		private void RescanDrive()
		{
			try
			{
				LoadDriveList();
			}
			catch (Exception ex)
			{
				AppLog.LogEX("LLoadDriveList Fail", ex.ToString());
			}
		}
	}
}
