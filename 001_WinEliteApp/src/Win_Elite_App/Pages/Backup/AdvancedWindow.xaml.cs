/*
 * Code-behind for a dialog that edits a backup plan's advanced options: schedule type and time,
 * weekdays or days of the month, realtime sync versus compression, and an optional archive
 * password. LoadBackupPlan reads one plan's values from a per-plan key under HKEY_CURRENT_USER and
 * pushes them into the controls. The public checkedWD and checkedMD strings hold the chosen days
 * as flag strings, rebuilt from the controls by CheckSelectWeekDay and CheckSelectMonthDay.
 * Realtime sync and compression exclude each other, and the Next button closes with DialogResult
 * true only after the password checks pass.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

using Win_Elite_App.Resources;

namespace Win_Elite_App.Pages.Backup
{
    /// <summary>
    ///     AdvancedWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AdvancedWindow
    {
        public BackupPlanWindow ParentWindow { get; set; }
        /// <summary>
        /// Filled only by LoadBackupPlan for a monthly plan, in the order the toggle buttons appear
        /// inside their wrap panels, so element i-1 is taken as day i.
        /// </summary>
        public List<ToggleButton> MonthBtnList;
        public static GoogleTracker Gtracker;

        /// <summary>
        /// Values match the item indexes of CBCompressSelect: index 0 means no password, index 1
        /// means a password-protected archive.
        /// </summary>
        public enum CompressSelectItem
        {
            CompressSelectNoSecurity = 0,
            CompressSelectPassword = 1
        }

        /// <summary>
        /// One character per slot, '1' meaning selected; positions 1 to 31 stand for days of the
        /// month and LoadBackupPlan never reads position 0. Example: days 1 and 15 selected give
        /// '1' at positions 1 and 15.
        /// </summary>
        public string checkedMD = "00000000000000000000000000000000";
        /// <summary>
        /// Seven flags with Sunday at position 0 and Monday to Saturday at 1 to 6; Monday and
        /// Friday checked gives "0100010".
        /// </summary>
        public string checkedWD = "0000000";

        public AdvancedWindow()
        {
            InitializeComponent();
            Gtracker = new GoogleTracker("UA-00000000-0");
            TimeSettingDTU.Value = DateTime.Now;
            // An unrecognised culture name in global_var.UserLanguage makes GetCultureInfo throw
            // CultureNotFoundException.
            TimeSettingDTU.CultureInfo = System.Globalization.CultureInfo.GetCultureInfo(global_var.UserLanguage);
            ScheduleTypeSelectCB.SelectedIndex = 0;
            CBCompressSelect.SelectedIndex = 0;
        }

        /// <summary>
        /// OpenSubKey returns null when the key does not exist, and the GetValue calls below then
        /// throw NullReferenceException, so ID must name a stored plan.
        /// </summary>
        public void LoadBackupPlan(string ID)
        {
            RegistryKey rk = null;
            rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Garnovia v3\BackupPlan\" + ID);
            CreateShortCutCB.IsChecked = Convert.ToBoolean(rk.GetValue("CreateShortCut"));
            RealtimeCB.IsChecked = Convert.ToBoolean(rk.GetValue("RealtimeSync"));
            CompressCB.IsChecked = Convert.ToBoolean(rk.GetValue("Compress"));
            // Repeats the rule of CompressCB_Checked so the loaded state keeps realtime sync and
            // compression exclusive and the password choice reset when compression is off.
            if (CompressCB.IsChecked == true)
            {
                RealtimeCB.IsChecked = false;
                CompressPanel.IsEnabled = true;
            }
            else
            {
                CBCompressSelect.SelectedIndex = 0;
                PWPanel.Visibility = Visibility.Collapsed;
                CompressPanel.IsEnabled = false;
            }
            if (ID != "")
            {
                // Encrypt is compared through its string form, so it matches whether stored as the
                // text "1" or the number 1; a missing value makes ToString throw.
                if (rk.GetValue("Encrypt").ToString().Equals("1"))
                {
                    CBCompressSelect.SelectedIndex = (int)CompressSelectItem.CompressSelectPassword;
                }

                // The unboxing cast needs ScheduleType stored as a DWORD; a string value throws
                // InvalidCastException.
                int ScheduleTypeSelectIndex = (int)rk.GetValue("ScheduleType");
                ScheduleTypeSelectCB.SelectedIndex = ScheduleTypeSelectIndex;

                // Every scheduled type restores its stored time; Manual keeps the current time set
                // in the constructor.
                if (ScheduleTypeSelectIndex > 0)
                {
                    // The stored time is 12-hour with AM/PM, e.g. "07:30 PM", which parses to
                    // 19:30 on today's date because the format has no date part; any other form
                    // throws FormatException.
                    var dt = DateTime.ParseExact(rk.GetValue("ScheduleTime") as string, "hh:mm tt",
                            System.Globalization.CultureInfo.InvariantCulture);
                    TimeSettingDTU.Value = dt;
                }

                // Weekly plan: position 0 is Sunday and 1 to 6 are Monday to Saturday, the layout
                // CheckSelectWeekDay writes. The string needs at least seven characters or
                // Substring throws.
                if (ScheduleTypeSelectIndex == 2)
                {
                    checkedWD = rk.GetValue("ScheduleDayOfWeek") as string;
                    if (checkedWD.Substring(1, 1).Equals("1"))
                    {
                        MonCB.IsChecked = true;
                    }

                    if (checkedWD.Substring(2, 1).Equals("1"))
                    {
                        TueCB.IsChecked = true;
                    }
                    if (checkedWD.Substring(3, 1).Equals("1"))
                    {
                        WedCB.IsChecked = true;
                    }
                    if (checkedWD.Substring(4, 1).Equals("1"))
                    {
                        ThuCB.IsChecked = true;
                    }
                    if (checkedWD.Substring(5, 1).Equals("1"))
                    {
                        FriCB.IsChecked = true;
                    }
                    if (checkedWD.Substring(6, 1).Equals("1"))
                    {
                        SatCB.IsChecked = true;
                    }
                    if (checkedWD.Substring(0, 1).Equals("1"))
                    {
                        SunCB.IsChecked = true;
                    }
                }
                if (ScheduleTypeSelectIndex == 3)
                {
                    // Rebuilt on every call so repeated loads do not append the same buttons
                    // twice.
                    MonthBtnList = new List<ToggleButton>();
                    foreach (WrapPanel wp in MonthDayInnerPanel.Children.OfType<WrapPanel>())
                    {
                        foreach (ToggleButton tb in wp.Children.OfType<ToggleButton>())
                        {
                            MonthBtnList.Add(tb);
                        }
                    }

                    checkedMD = rk.GetValue("ScheduleDayOfMonth") as string;
                    // Position i of the stored string maps to day i and to button i-1; the string
                    // needs 32 characters and the panels at least 31 buttons, or the loop throws.
                    for (int i = 1; i < 32; i++)
                    {
                        if (checkedMD.Substring(i, 1).Equals("1"))
                        {
                            MonthBtnList[i - 1].IsChecked = true;
                        }
                    }
                }
            }
        }

        private void AdvancedCancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult can only be set on a window opened with ShowDialog; otherwise WPF
            // throws InvalidOperationException.
            DialogResult = false;
            this.Close();
        }

        private void BTNNext_Click(object sender, RoutedEventArgs e)
        {
            // The checks run only when the password option is chosen and its selector is enabled;
            // otherwise the dialog is accepted at once. Blank password, blank confirmation and
            // mismatch are tested in that order, and the first failure shows a message and keeps
            // the dialog open.
            if (CBCompressSelect.SelectedIndex == (int)CompressSelectItem.CompressSelectPassword && CBCompressSelect.IsEnabled == true)
            {
                if (PWBox.Password.Equals(""))
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PasswordCannotBeBlank);
                    return;
                }
                if (ConfirmPWBox.Password.Equals(""))
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_ConfirmCannotBeBlank);
                    return;
                }
                if (!PWBox.Password.Equals(ConfirmPWBox.Password))
                {
                    MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png", Win_Elite_App.Resources.Resources.MSG_PasswordDoesNotMatch);
                    return;
                }
            }
            DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Resets every flag, then sets position N for each checked toggle whose content is the day
        /// number N; a checked button showing "15" sets position 15. Non-numeric content makes
        /// Convert.ToInt32 throw, and a number above 31 is out of range for Remove.
        /// </summary>
        public void CheckSelectMonthDay()
        {
            checkedMD = "00000000000000000000000000000000";
            foreach (WrapPanel wp in MonthDayInnerPanel.Children.OfType<WrapPanel>())
            {
                foreach (ToggleButton tb in wp.Children.OfType<ToggleButton>())
                {
                    if (tb.IsChecked == true)
                    {
                        int Index = Convert.ToInt32(tb.Content.ToString());
                        // Strings are immutable, so the flag is replaced by removing one character
                        // and inserting '1' at the same index.
                        checkedMD = checkedMD.Remove(Index, 1);
                        checkedMD = checkedMD.Insert(Index, "1");
                    }
                }
            }
        }

        /// <summary>
        /// Starts from all '0' so unchecked boxes clear earlier selections; Sunday goes to position
        /// 0 to match the layout LoadBackupPlan reads.
        /// </summary>
        public void CheckSelectWeekDay()
        {
            checkedWD = "0000000";
            if (MonCB.IsChecked == true)
            {
                checkedWD = checkedWD.Remove(1, 1);
                checkedWD = checkedWD.Insert(1, "1");
            }
            if (TueCB.IsChecked == true)
            {
                checkedWD = checkedWD.Remove(2, 1);
                checkedWD = checkedWD.Insert(2, "1");
            }
            if (WedCB.IsChecked == true)
            {
                checkedWD = checkedWD.Remove(3, 1);
                checkedWD = checkedWD.Insert(3, "1");
            }
            if (ThuCB.IsChecked == true)
            {
                checkedWD = checkedWD.Remove(4, 1);
                checkedWD = checkedWD.Insert(4, "1");
            }
            if (FriCB.IsChecked == true)
            {
                checkedWD = checkedWD.Remove(5, 1);
                checkedWD = checkedWD.Insert(5, "1");
            }
            if (SatCB.IsChecked == true)
            {
                checkedWD = checkedWD.Remove(6, 1);
                checkedWD = checkedWD.Insert(6, "1");
            }
            if (SunCB.IsChecked == true)
            {
                checkedWD = checkedWD.Remove(0, 1);
                checkedWD = checkedWD.Insert(0, "1");
            }
        }

        /// <summary>
        /// The time picker shows only for scheduled types (index above 0); Hidden keeps its layout
        /// space, unlike the Collapsed day panels. The weekday panel appears only for Weekly and
        /// the month-day panel only for Monthly.
        /// </summary>
        private void ScheduleTypeSelectCB_SelectionChanged(object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var scheduleTypeSelectCB = sender as ComboBox;
            if ((sender as ComboBox).SelectedIndex > 0)
            {
                TimeSettingDTU.IsEnabled = true;
                TimeSettingDTU.Visibility = Visibility.Visible;
            }
            else
            {
                TimeSettingDTU.IsEnabled = false;
                TimeSettingDTU.Visibility = Visibility.Hidden;
            }
            switch (scheduleTypeSelectCB.SelectedIndex)
            {
                case (int)BackupPlanWindow.ScheduleTypeSelectItem.Manual:
                    WeekDayPanel.Visibility = Visibility.Collapsed;
                    MonthDayPanel.Visibility = Visibility.Collapsed;
                    break;
                case (int)BackupPlanWindow.ScheduleTypeSelectItem.Daily:
                    WeekDayPanel.Visibility = Visibility.Collapsed;
                    MonthDayPanel.Visibility = Visibility.Collapsed;
                    break;
                case (int)BackupPlanWindow.ScheduleTypeSelectItem.Weekly:
                    WeekDayPanel.Visibility = Visibility.Visible;
                    MonthDayPanel.Visibility = Visibility.Collapsed;
                    break;
                case (int)BackupPlanWindow.ScheduleTypeSelectItem.Monthly:
                    WeekDayPanel.Visibility = Visibility.Collapsed;
                    MonthDayPanel.Visibility = Visibility.Visible;
                    break;
                default:
                    WeekDayPanel.Visibility = Visibility.Collapsed;
                    MonthDayPanel.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        //DateTimeUpDown 變動時呼叫
        private void DTUOnValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var dtu = (Xceed.Wpf.Toolkit.DateTimeUpDown)sender;
            // A cleared picker takes its previous time back, since saving the plan reads the time.
            if (!dtu.Value.HasValue)
            {
                dtu.Value = e.OldValue as DateTime?;
                return;
            }
            DateTime dt = dtu.Value.Value;
            string time = dtu.Value.Value.ToString("hh:mm tt", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
            DateTime date = DateTime.ParseExact(time, "hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The choice is made by comparing the radio button's text with the localized no-security
        /// label, so that text must equal the resource string exactly.
        /// </summary>
        private void PWSelectChecked(object sender, RoutedEventArgs e)
        {
            if ((sender as RadioButton).Content.Equals(Win_Elite_App.Resources.Resources.LNoSecurityRequired))
            {
                PWPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                PWPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Turning realtime sync on clears compression, resets to no password and disables the
        /// compression panel so both modes are never on together; unchecking changes nothing here.
        /// </summary>
        private void RealtimeCB_Checked(object sender, RoutedEventArgs e)
        {
            if (RealtimeCB.IsChecked == true)
            {
                CompressCB.IsChecked = false;
                CBCompressSelect.SelectedIndex = 0;
                PWPanel.Visibility = Visibility.Collapsed;
                CompressPanel.IsEnabled = false;
            }
        }

        /// <summary>
        /// When compression is off the choice falls back to no password and the password fields are
        /// hidden, so a password selection cannot linger behind a disabled panel.
        /// </summary>
        private void CompressCB_Checked(object sender, RoutedEventArgs e)
        {
            if (CompressCB.IsChecked == true)
            {
                RealtimeCB.IsChecked = false;
                CompressPanel.IsEnabled = true;
            }
            else
            {
                CBCompressSelect.SelectedIndex = 0;
                PWPanel.Visibility = Visibility.Collapsed;
                CompressPanel.IsEnabled = false;
            }
        }

        private void CreatePlanShorcut(string PlanName, string ID)
        {
        }

        /// <summary>
        /// Choosing the password option disables Next until a password handler sees a valid
        /// matching pair; choosing no password enables it again.
        /// </summary>
        private void CBCompressSelect_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (CBCompressSelect.SelectedIndex == (int)CompressSelectItem.CompressSelectNoSecurity)
            {
                BTNNext.IsEnabled = true;
                PWPanel.Visibility = Visibility.Collapsed;
                TextHintProtected.Visibility = Visibility.Collapsed;
            }
            else
            {
                BTNNext.IsEnabled = false;
                PWPanel.Visibility = Visibility.Visible;
                TextHintProtected.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Swaps the masked box for a plain TextBox and copies the password into it; while shown,
        /// PWBoxText_TextChanged writes edits back so PWBox.Password stays the value that is
        /// checked.
        /// </summary>
        private void ShowPasswordCharsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            PWBox.Visibility = Visibility.Collapsed;
            PWBoxText.Visibility = Visibility.Visible;
            PWBoxText.Text = PWBox.Password;
        }
        private void ShowPasswordCharsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            PWBox.Visibility = Visibility.Visible;
            PWBoxText.Visibility = Visibility.Collapsed;
        }
        private void PWBoxText_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            PWBox.Password = PWBoxText.Text;
        }
        private void PWBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Next is enabled only when both boxes match and the password has 4 to 16 characters:
            // "abc" fails, "abcd" passes, 17 characters fail.
            if (ConfirmPWBox.Password == PWBox.Password && PWBox.Password.Length > 0 && PWBox.Password.Length > 3 && PWBox.Password.Length < 17)
            {
                BTNNext.IsEnabled = true;
                PasswordsMatch.Visibility = Visibility.Visible;
            }
            else
            {
                BTNNext.IsEnabled = false;
                PasswordsMatch.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same swap as the password box, applied to the confirmation box.
        /// </summary>
        private void ShowConfirmPasswordCharsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ConfirmPWBox.Visibility = Visibility.Collapsed;
            ConfirmPWBoxText.Visibility = Visibility.Visible;
            ConfirmPWBoxText.Text = ConfirmPWBox.Password;
        }
        private void ShowConfirmPasswordCharsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            ConfirmPWBox.Visibility = Visibility.Visible;
            ConfirmPWBoxText.Visibility = Visibility.Collapsed;
        }
        private void ConfirmPWBoxText_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ConfirmPWBox.Password = ConfirmPWBoxText.Text;
        }
        private void ConfirmPWBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Same rule as PWBox_PasswordChanged, so editing either box re-evaluates the pair.
            if (ConfirmPWBox.Password == PWBox.Password && PWBox.Password.Length > 0 && PWBox.Password.Length > 3 && PWBox.Password.Length < 17)
            {
                BTNNext.IsEnabled = true;
                PasswordsMatch.Visibility = Visibility.Visible;
            }
            else
            {
                BTNNext.IsEnabled = false;
                PasswordsMatch.Visibility = Visibility.Collapsed;
            }
        }
    }
}
