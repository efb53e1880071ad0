/*
 * A ModernUI dialog that shows the markup's OK and Cancel buttons in that order and clears a
 * shared global flag whenever it closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FirstFloor.ModernUI.Windows.Controls;
using Win_Elite_App.Utilities;

namespace Win_Elite_App.Pages.Titlelink
{
    /// <summary>
    /// Modern dialog with OK and Cancel buttons.
    /// </summary>
    public partial class RefreshDialog : ModernDialog
    {
        public RefreshDialog()
        {
            InitializeComponent();
            Buttons = new Button[] { OkButton, CancelButton };
        }
       
        private void RefreshDialog1_Closed(object sender, EventArgs e)
        {
            // Closed is raised however the dialog ends, so the flag is reset on OK, on Cancel, and
            // on any other way of closing.
            global_var.refreshIsShow = false;
        }
    }

}
