/*
 * Removes the user password from a disk through ATA commands sent on a device handle supplied by
 * the caller. The OK handler packs the typed password into a 512-byte buffer, asks for
 * confirmation, sends the disable command and then reads the drive's identify data again through
 * CheckSecuritySetting. That check decides whether success or failure is reported. OK is enabled
 * only while the password has at least four characters.
 */
using ATA;
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
namespace win_elite_csharp
{
    /// <summary>
    /// SecurityRemoveWindow.xaml 的互動邏輯
    /// </summary>
    public partial class SecurityRemoveWindow : Window
    {
        private IntPtr Handler = IntPtr.Zero;

        private ATAClass ata = new ATAClass();
        
        public SecurityRemoveWindow(IntPtr _handle)
        {
            InitializeComponent();
            this.Handler = _handle;
            this.DiskPWTxBox.Focus();
        }

        private void OKBtn_Click_1(object sender, RoutedEventArgs e)
        {
            byte[] PWQString = new byte[512];
            string LostMsg = (string)Application.Current.FindResource("MSG_UserRemovePWLostSecurity");

            string LConfirm = (string)Application.Current.FindResource("LConfirm");

            // Both buttons stay disabled while the dialog and the drive command run, and are
            // re-enabled just before the window closes.
            this.OKBtn.IsEnabled = false;
            this.CancelBtn.IsEnabled = false;

            // Encoding.ASCII turns each character into exactly one byte and replaces non-ASCII
            // characters with '?', so Password.Length also indexes Asiicc.
            byte[] Asiicc = Encoding.ASCII.GetBytes(this.DiskPWTxBox.Password);

            // The first two bytes are fixed header values; the password follows from offset 2 and
            // the rest of the buffer stays zero. For example, "abcd" fills bytes 2 to 5.
            PWQString[0] = 0;
            PWQString[1] = 1;
            for (int i = 0; i < this.DiskPWTxBox.Password.Length; i++)
            {
                PWQString[i + 2] = Asiicc[i];
            }
            MessageBoxResult Result = MessageBox.Show(LostMsg, LConfirm, MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

            switch (Result)
            {
                case MessageBoxResult.Yes:
                    this.ata.DisablePassword(Handler, ref PWQString);

                    // Success is judged by reading the drive state again, not by DisablePassword
                    // itself; if the security flag is still set, the removal is reported as
                    // failed.
                    if (CheckSecuritySetting(Handler)) { 
                        string UserPasswordSetFailedString = (string)Application.Current.FindResource("MSG_HDDDisablePasswordFailed");

                        string LWarning = (string)Application.Current.FindResource("LWarning");

                        MessageBox.Show(UserPasswordSetFailedString, LWarning, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    else
                    {
                        string UserPasswordSetSuccessString = (string)Application.Current.FindResource("MSG_HDDDisablePasswordSuccess");

                        string LWarning = (string)Application.Current.FindResource("LWarning");

                        MessageBox.Show(UserPasswordSetSuccessString, LWarning, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    break;
                case MessageBoxResult.No:
                    break;
            }

            this.OKBtn.IsEnabled = true;
            this.CancelBtn.IsEnabled = true;
            this.Close();
        }

        private bool CheckSecuritySetting(IntPtr Handle) {
            bool Result = true;
            byte[] bid_data = new byte[512];
            this.ata.ReadID_SCSI(Handle, ref bid_data);
            // Only the bit with value 2 in byte 256 of the identify data is tested: 0x03 yields
            // true and 0x01 yields false.
            byte cSECSup = bid_data[256];

            if ((cSECSup & 2) > 0)
            {
                Result = true;
            }
            else
            {
                Result = false;
            }
            return Result;
        }

        private void CancelBtn_Click_1(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        
        private void DiskPWTxBox_PasswordChanged_1(object sender, RoutedEventArgs e)
        {
            // Four or more characters enable OK; shorter input, including an emptied box, disables
            // it again.
            if (DiskPWTxBox.Password.Length > 3)
            {
                this.OKBtn.IsEnabled = true;
            }
            else
            {
                this.OKBtn.IsEnabled = false;
            }
        }
        
    }
}
