/*
 * Code-behind for a ModernUI dialog whose constructor sets its button row to the markup's OK and
 * Cancel buttons, in that order, and whose Closed handler does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FirstFloor.ModernUI.Windows.Controls;
using Win_Elite_App.Utilities;
using static System.Net.Mime.MediaTypeNames;

namespace Win_Elite_App.Pages.Titlelink
{
    /// <summary>
    /// Modern dialog with OK and Cancel buttons.
    /// </summary>
    public partial class PasswordDialog : ModernDialog
    {
        public PasswordDialog()
        {
            InitializeComponent();
            Buttons = new Button[] { OkButton, CancelButton };          
        }

        private void ModernDialog_Closed_1(object sender, EventArgs e)
        {
        }
    }
}
