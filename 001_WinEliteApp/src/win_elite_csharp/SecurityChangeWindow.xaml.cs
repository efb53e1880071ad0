/*
 * Changes a disk's security password from a dialog. The window stores the disk handle passed to
 * its constructor and, on OK and a Yes confirmation, first sends a disable-password command with
 * the current password. It then reads the drive's identify data and sets the new password only if
 * the security bit is clear. The three password-changed handlers share one rule for when OK is
 * enabled. Each ATA call works on a 512-byte buffer holding the bytes 0 and 1, followed by the
 * ASCII password.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace win_elite_csharp
{
	/// <summary>
	/// Interaction logic for SecurityChangeWindow.xaml
	/// </summary>
	public partial class SecurityChangeWindow : Window
	{
		/// <summary>
		/// Disk handle received by the constructor and passed to every ATA call; it stays
		/// IntPtr.Zero until then.
		/// </summary>
		private IntPtr Handler=IntPtr.Zero;
        private ATA.ATAClass ata = new ATA.ATAClass();
       

		public SecurityChangeWindow(IntPtr _handle)
		{
            this.InitializeComponent();

			this.Handler=_handle;
            DiskPWTxBox.Focus();
		}
		
		private void OKBtn_Click_1(object sender, RoutedEventArgs e)
		{
			// Both buffers are zero-filled, so bytes after the copied password stay 0. For
			// example, "abcd" gives 0,1,'a','b','c','d',0,0 and so on.
			byte[] pwChar = new byte[512];
			byte[] pwCharconfirm= new byte[512];
			
            string MSG_UserUseDiskViaElite = (String)App.Current.FindResource("MSG_UserUseDiskViaElite");
            string LConfirm = (String)App.Current.FindResource("LConfirm");

            // Inputs stay disabled while the ATA commands run. They are enabled again whichever
            // answer is given, just before the window closes.
            OKBtn.IsEnabled = false;
            CancelBtn.IsEnabled = false;
            DiskPWTxBox.IsEnabled = false;
            DiskPW1TxBox.IsEnabled = false;
            DiskPW2TxBox.IsEnabled = false;

			//Current Password
            byte[] tempstring1 = System.Text.Encoding.ASCII.GetBytes(DiskPWTxBox.Password);
			pwChar[0]=0;
			pwChar[1]=1;
			for(int i=0;i<DiskPWTxBox.Password.Length; i++)
			{
				pwChar[i+2] = tempstring1[i];
			}
			
			//New Password
            byte[] tempstring2 = System.Text.Encoding.ASCII.GetBytes(DiskPW1TxBox.Password);
            pwCharconfirm[0] = 0;
            pwCharconfirm[1] = 1;
			for(int i=0;i<DiskPW1TxBox.Password.Length; i++)
			{
				pwCharconfirm[i+2] = tempstring2[i];
			}

            MessageBoxResult result = System.Windows.MessageBox.Show(MSG_UserUseDiskViaElite, LConfirm, MessageBoxButton.YesNo, MessageBoxImage.Warning);
            switch (result)
            {
                case MessageBoxResult.Yes:
                    // The current password must be cleared first. The check below then decides
                    // whether the new one may be written.
                    ata.DisablePassword(Handler, ref pwChar);//Disable prev set password
                    // A clear security bit after the disable leads to writing the new password. A
                    // bit that is still set leaves the disk untouched and shows a warning.
                    if (!CheckSecuritySetting(Handler)) //Check security is set or not
                    {
                        ata.SetPassword(Handler, ref pwCharconfirm); //Set password
                    }
                    else
                    {
                        System.Windows.MessageBox.Show((String)System.Windows.Application.Current.FindResource("MSG_HDDRefreshFailed"), (String)System.Windows.Application.Current.FindResource("LWarning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    break;
                case MessageBoxResult.No:
                    break;
            }

            OKBtn.IsEnabled = true;
            CancelBtn.IsEnabled = true;
            DiskPWTxBox.IsEnabled = true;
            DiskPW1TxBox.IsEnabled = true;
            DiskPW2TxBox.IsEnabled = true;

			this.Close();
		}


		private bool CheckSecuritySetting(IntPtr Handle)
		{
            bool start = true;
            byte[] pwChar = new byte[512];

            ata.ReadID_SCSI(Handle, ref pwChar);

            // Only the bit with value 2 is tested. For example, 0x03 & 2 = 2 gives true, and 0x01
            // & 2 = 0 gives false.
            if ((byte)(pwChar[256] & 2)> 0)  //Security status
            {
                start = true;
            }
            else
            {
                start = false;
            }

            return start;
		}

		private void CancelBtn_Click_1(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void DiskPWTxBox_PasswordChanged_1(object sender, RoutedEventArgs e)
		{
            // OK needs matching new and confirm entries and at least 4 characters in both the new
            // and current boxes. For example, new "abcd", confirm "abcd" and current "abc" shows
            // the check image but keeps OK disabled.
            if (DiskPW1TxBox.Password == DiskPW2TxBox.Password && DiskPW1TxBox.Password.Length >3 && DiskPWTxBox.Password.Length >3)
            {
                this.CheckPWImg.Visibility = Visibility.Visible;
                OKBtn.IsEnabled = true;
            }
            else if (DiskPW1TxBox.Password == DiskPW2TxBox.Password && DiskPW1TxBox.Password.Length > 3)
            {
                this.CheckPWImg.Visibility = Visibility.Visible;
                OKBtn.IsEnabled = false;
            }
            else
            {
                this.CheckPWImg.Visibility = Visibility.Hidden;
                OKBtn.IsEnabled = false;
            }
		}

		private void DiskPW1TxBox_PasswordChanged_1(object sender, RoutedEventArgs e)
		{
			// Same rule as the current-password handler, so typing in any of the three boxes gives
			// the same result.
			if(DiskPW1TxBox.Password==DiskPW2TxBox.Password && DiskPW1TxBox.Password.Length > 3 && DiskPWTxBox.Password.Length > 3)
            {
                this.CheckPWImg.Visibility = Visibility.Visible;
                OKBtn.IsEnabled = true;
            }
            else if (DiskPW1TxBox.Password == DiskPW2TxBox.Password && DiskPW1TxBox.Password.Length > 3)
            {
                this.CheckPWImg.Visibility = Visibility.Visible;
                OKBtn.IsEnabled = false;
            }
            else
            {
                this.CheckPWImg.Visibility = Visibility.Hidden;
                OKBtn.IsEnabled = false;
            }
		}

		private void DiskPW2TxBox_PasswordChanged_1(object sender, RoutedEventArgs e)
		{
			// Same rule again, so the confirm box re-checks the match on every change.
			if(DiskPW1TxBox.Password==DiskPW2TxBox.Password && DiskPW1TxBox.Password.Length > 3 && DiskPWTxBox.Password.Length > 3)
            {
                this.CheckPWImg.Visibility = Visibility.Visible;
                OKBtn.IsEnabled = true;
            }
            else if (DiskPW1TxBox.Password == DiskPW2TxBox.Password && DiskPW1TxBox.Password.Length > 3)
            {
                this.CheckPWImg.Visibility = Visibility.Visible;
                OKBtn.IsEnabled = false;
            }
            else
            {
                this.CheckPWImg.Visibility = Visibility.Hidden;
                OKBtn.IsEnabled = false;
            }
		}
	}
}
