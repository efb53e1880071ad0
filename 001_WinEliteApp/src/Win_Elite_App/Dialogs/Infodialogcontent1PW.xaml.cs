using System.Windows;
using System.Windows.Controls;

namespace Win_Elite_App
{
    public partial class Infodialogcontent1PW : UserControl
    {
        public Infodialogcontent1PW()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The dialog's Start button (MessageDialog.btn_Start) shows once a password is entered.
        /// </summary>
        private void PWBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (MessageDialog.btn_Start != null)
                MessageDialog.btn_Start.Visibility = PWBox.Password.Length > 0 ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
