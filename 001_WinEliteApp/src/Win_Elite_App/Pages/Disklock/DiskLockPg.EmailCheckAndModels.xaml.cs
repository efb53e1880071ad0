/*
 * Handles two parts of the disk-lock page. The first looks up a typed email address in the
 * previously loaded returnJsonData records and starts the password-reset OTP for the matching
 * record. The second steps through five disk models, using the arrow buttons or the clickable
 * labels. The email check compares the trimmed input, ignoring case, with each record's trimmed
 * email and awaits sendForgetPWOTP for the first match. Missing data, empty input or no match
 * shows the failure dialog instead. Model navigation keeps asm_selectedDiskIndex between 1 and 5,
 * wrapping at both ends, and ChangeModel redraws the large picture and the five selection markers
 * from that index.
 */
using System.Linq;

namespace Win_Elite_App.Pages.Disklock
{
    public partial class DiskLockPg : System.Windows.Controls.UserControl, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Enables the check button only while the text passes DiskLockRules.IsValidEmail. The check runs on the
        /// untrimmed text, while the click handler trims it before matching.
        /// </summary>
        private void emailAdrCheck_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // BeginInvoke queues the IsEnabled change on the dispatcher instead of setting it
            // inline, so the button updates after this handler returns. Each keystroke queues its
            // own update, and they run in the order the keys were typed.
            if (DiskLockRules.IsValidEmail(emailAdrCheck.Text))
                this.Dispatcher.BeginInvoke(new System.Action(() => { ButtonEmailCheck.IsEnabled = true; }));
            else
                this.Dispatcher.BeginInvoke(new System.Action(() => { ButtonEmailCheck.IsEnabled = false; }));
        }

        private async void ButtonEmailCheck_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string inputEmail = emailAdrCheck.Text.Trim();
            // A missing record list and a blank or whitespace-only input, which trims to empty,
            // both end in the same failure dialog, so the user cannot tell the two cases apart.
            if (returnJsonData == null || string.IsNullOrEmpty(inputEmail))
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.LFailed);
                return;
            }

            JsonData d = returnJsonData.FirstOrDefault(x => !string.IsNullOrEmpty(x.email) && string.Equals(x.email.Trim(), inputEmail, System.StringComparison.OrdinalIgnoreCase));
            if (d == null)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.LFailed);
                return;
            }

            // The whole matched record is passed on, so sendForgetPWOTP works from the stored data
            // rather than the typed text.
            await sendForgetPWOTP(d);
        }

        private void ASMRightButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The forward step wraps 5 back to 1, and otherwise adds one: 3 becomes 4, and 5
            // becomes 1. An index already above 5 keeps growing, for example 6 becomes 7, and
            // ChangeModel then matches no case.
            if (asm_selectedDiskIndex == 5)
                asm_selectedDiskIndex = 1;
            else
                asm_selectedDiskIndex += 1;

            // Moving right makes the left button visible again. Neither arrow is hidden here, so
            // both stay usable once shown.
            ASMLeftButton.Visibility = System.Windows.Visibility.Visible;
            ChangeModel(asm_selectedDiskIndex);
        }

        private void ASMLeftButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The backward step wraps 1 to 5. The else-if guard leaves any index below 1 unchanged
            // instead of decrementing it, so 0 stays 0 and ChangeModel matches no case.
            if (asm_selectedDiskIndex == 1)
                asm_selectedDiskIndex = 5;
            else if (asm_selectedDiskIndex > 1)
                asm_selectedDiskIndex -= 1;

            // This mirrors the right-arrow handler: after moving left, the right button is made
            // visible.
            ASMRightButton.Visibility = System.Windows.Visibility.Visible;
            ChangeModel(asm_selectedDiskIndex);
        }

        /// <summary>
        /// Each label handler forwards to the btn_select handler with the same number, passing null
        /// for both sender and args. Any use of either argument inside those handlers therefore
        /// sees null.
        /// </summary>
        private void text_select1(object sender, System.Windows.Input.MouseEventArgs e) { btn_select1(null, null); }
        private void text_select2(object sender, System.Windows.Input.MouseEventArgs e) { btn_select2(null, null); }
        private void text_select3(object sender, System.Windows.Input.MouseEventArgs e) { btn_select3(null, null); }
        private void text_select4(object sender, System.Windows.Input.MouseEventArgs e) { btn_select4(null, null); }
        private void text_select5(object sender, System.Windows.Input.MouseEventArgs e) { btn_select5(null, null); }

        /// <summary>
        /// Sets ShowModel to the picture for the chosen index and marks exactly one of SelectModel1
        /// to SelectModel5 with ic_select and the other four with ic_unselect. A value outside 1 to
        /// 5 matches no case and leaves all six images as they were. Every call creates new
        /// BitmapImage objects from relative resource URIs in the GarnoVia component, even when the
        /// same model is chosen again.
        /// </summary>
        private void ChangeModel(int model)
        {
            switch (model)
            {
                // Case numbers follow the 1-to-5 range kept by the arrow handlers, and each case
                // turns on the marker with the same number, so case 1 highlights SelectModel1.
                case 1:
                    ShowModel.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/img_SSD370S.png", System.UriKind.Relative));
                    SelectModel1.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_select.png", System.UriKind.Relative));
                    SelectModel2.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    SelectModel3.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    SelectModel4.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    SelectModel5.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    break;

                // Case 2 is reached from 1 with the right arrow and from 3 with the left arrow.
                case 2:
                    ShowModel.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/img_SSD230S.png", System.UriKind.Relative));
                    SelectModel1.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    SelectModel2.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_select.png", System.UriKind.Relative));
                    SelectModel3.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    SelectModel4.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    SelectModel5.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    break;

                case 3:
                    ShowModel.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/img_SSD250N.png", System.UriKind.Relative));
                    SelectModel1.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    SelectModel2.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    SelectModel3.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_select.png", System.UriKind.Relative));
                    SelectModel4.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    SelectModel5.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    break;

                // Case 4 is reached from 3 with the right arrow and from 5 with the left arrow.
                case 4:
                    ShowModel.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/img_SSD220S225S.png", System.UriKind.Relative));
                    SelectModel1.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    SelectModel2.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    SelectModel3.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    SelectModel4.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_select.png", System.UriKind.Relative));
                    SelectModel5.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    break;

                // Case 5 is where the left arrow lands when pressed at 1, and the right arrow
                // pressed here wraps back to case 1.
                case 5:
                    ShowModel.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/img_SSD220Q.png", System.UriKind.Relative));
                    SelectModel1.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    SelectModel2.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    SelectModel3.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    SelectModel4.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_unselect.png", System.UriKind.Relative));
                    SelectModel5.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/GarnoVia;component/Images/disklock_png/ic_select.png", System.UriKind.Relative));
                    break;
            }
        }
    }
}
