using System.Windows;
using System.Windows.Controls;

namespace Win_Elite_App
{
    public partial class Infodialogcontent2PW : UserControl
    {
        public Infodialogcontent2PW()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The dialog's Start button (MessageDialog.btn_Start) shows once both boxes are filled.
        /// </summary>
        private void PWBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (MessageDialog.btn_Start != null)
                MessageDialog.btn_Start.Visibility = PWBox.Password.Length > 0 && ConfirmPWBox.Password.Length > 0 ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
