/*
 * Backs the preferences page: the interface language, two startup options and a full reset.
 * DataContext is the control itself so that LangSelectedIndex can bind. Setting it stores the
 * culture in the registry, switches the culture and flags every entry of global_var.resx_update.
 * The two startup options are drawn with lockBtn1 and lockBtn2. Their icon and colour are set from
 * the registry values MinimizeOnStartup and RunAtStartup on load and flipped on click, and each
 * change is also written to global_var.SettingCompare_after. The reset button blanks stored
 * accounts and options, deletes the application's registry subtree and exits the process.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Reflection;
using System.Diagnostics;
using Microsoft.Win32;

using System.IO;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Shell;
using System.Globalization;

namespace Win_Elite_App.Pages.Preference
{
    public partial class PreferenceContent : UserControl
    {
        global::Common.Common_Function common = new global::Common.Common_Function();
        /// <summary>
        /// Static, so it is shared across instances; it is only ever set to true here.
        /// </summary>
        public static bool isLangChanged = false;

        public RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + "\\Setting.ini");
        /// <summary>
        /// Token file path under the roaming application data folder. It is suffixed with the
        /// current Windows user name, so each user maps to a separate file.
        /// </summary>
        private string GoogleLogonPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Veldetia.Elite.Auth.GoogleDrive", "Google.Apis.Auth.OAuth2.Responses.TokenResponse") + "-" + Environment.UserName;

        public PreferenceContent()
        {
            InitializeComponent();
            // Lets the XAML bind straight to properties on this control, such as
            // LangSelectedIndex.
            DataContext = this;
            
        }

        private void UserControl_LayoutUpdated_1(object sender, EventArgs e)
        {
            
        }

        //-------------------First Floor Language---------------------//
        public string LangSelectedIndex
        {
            get { return global_var.UserLanguage; }
            set
            {
                // Setting the current value again does nothing, so the culture switch and the
                // refresh flags only happen on a real change.
                if (value != global_var.UserLanguage)
                {
                    global_var.UserLanguage = value;
                    common.setRegistryValue("UserLanguage", value.ToString());
                    // The value is given to the CultureInfo constructor, so it has to be a culture
                    // name such as en-US.
                    CulturesHelper.ChangeCulture(new CultureInfo(value));
                    // Sets every entry of global_var.resx_update to true; for an empty array the
                    // loop does nothing.
                    for (int i = 0; i < global_var.resx_update.Length; i++)
                    {
                        global_var.resx_update[i] = true;
                    }
                    isLangChanged = true;
                }
            }
        }

        /// <summary>
        /// Window load to update information
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AppSettingWindow_Loaded(object sender, RoutedEventArgs e)
        {
            //Minimized On Startup Information
            if (common.getRegistryValue("MinimizeOnStartup").ToString() == "1")
            {   
                // A registry value of 1 means on and gets the checked icon in the primary colour.
                // Any other value, including 0, gets the unchecked icon and colour.
                this.lockBtn1.IconData = Geometry.Parse(global_var.CheckedIconData);
                Color colorPrimary = (Color)ColorConverter.ConvertFromString("#007AFF");
                this.lockBtn1.Foreground = new SolidColorBrush(colorPrimary);

            }
            else
            {
                this.lockBtn1.IconData = Geometry.Parse(global_var.UnCheckMarkIconData);
                Color colorPrimary = (Color)ColorConverter.ConvertFromString("#8e8e93");
                this.lockBtn1.Foreground = new SolidColorBrush(colorPrimary);
            }

            //Run on Statup Information
            if (common.getRegistryValue("RunAtStartup").ToString() == "1")
            {
                // RunAtStartup follows the same rule as MinimizeOnStartup above.
                this.lockBtn2.IconData = Geometry.Parse(global_var.CheckedIconData);

                Color colorPrimary = (Color)ColorConverter.ConvertFromString("#007AFF");
                this.lockBtn2.Foreground = new SolidColorBrush(colorPrimary);
            }
            else
            {
                this.lockBtn2.IconData = Geometry.Parse(global_var.UnCheckMarkIconData);

                Color colorPrimary = (Color)ColorConverter.ConvertFromString("#8e8e93");
                this.lockBtn2.Foreground = new SolidColorBrush(colorPrimary);
            }
        }

        /// <summary>
        /// Minimize toggle button checked event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void minimizeToggle_Checked(object sender, RoutedEventArgs e)
        {
            common.setRegistryValue("MinimizeOnStartup", 1);
            // Index 1 of global_var.SettingCompare_after tracks this option; the startup option
            // uses index 2.
            global_var.SettingCompare_after[1] = true;
        }

        /// <summary>
        /// Minimize toggle button un-checked event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void minimizeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            common.setRegistryValue("MinimizeOnStartup", 0);
            global_var.SettingCompare_after[1] = false;
        }

        /// <summary>
        /// Run on startup toggle checked event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>   
        private void startupToggle_Checked(object sender, RoutedEventArgs e)
        {
            common.setRegistryValue("RunAtStartup", 1);
            // Calls regStartupTask with this assembly's file location and true. The Unchecked
            // handler makes the same call with false, so both states pass through one routine.
            common.regStartupTask("GarnoVia", "GarnoVia", "GarnoVia",
                        Assembly.GetExecutingAssembly().Location, true);

            global_var.SettingCompare_after[2] = true;

        }

        /// <summary>
        /// Run on startup toggle un-checked event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void startupToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            common.setRegistryValue("RunAtStartup", 0);
            common.regStartupTask("GarnoVia", "GarnoVia", "GarnoVia",
                        Assembly.GetExecutingAssembly().Location, false);

            global_var.SettingCompare_after[2] = false;

        }

        /// <summary>
        /// Minimize toggle click event, controlled buttom status
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void minimizeToggle_BntClick(object sender, RoutedEventArgs e)
        {
            // The current registry value, not the icon, decides the direction: 1 turns the option
            // off and anything else turns it on. The Checked or Unchecked handler is called
            // directly to store the new value.
            if (common.getRegistryValue("MinimizeOnStartup").ToString() == "1")
            {
                this.lockBtn1.IconData = Geometry.Parse(global_var.UnCheckMarkIconData);

                Color colorPrimary = (Color)ColorConverter.ConvertFromString("#8e8e93");
                this.lockBtn1.Foreground = new SolidColorBrush(colorPrimary);
                minimizeToggle_Unchecked(sender, e);
            }
            else
            {
                this.lockBtn1.IconData = Geometry.Parse(global_var.CheckedIconData);

                Color colorPrimary = (Color)ColorConverter.ConvertFromString("#007AFF");
                this.lockBtn1.Foreground = new SolidColorBrush(colorPrimary);
                minimizeToggle_Checked(sender, e);
            }
        }

        /// <summary>
        /// Run on startup click event, controlled buttom status
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void startupToggle_BntClick(object sender, RoutedEventArgs e)
        {
            // Same flip as minimizeToggle_BntClick, but for RunAtStartup; the called handler also
            // updates the startup task.
            if (common.getRegistryValue("RunAtStartup").ToString() == "1")
            {
                this.lockBtn2.IconData = Geometry.Parse(global_var.UnCheckMarkIconData);

                Color colorPrimary = (Color)ColorConverter.ConvertFromString("#8e8e93");
                this.lockBtn2.Foreground = new SolidColorBrush(colorPrimary);
                startupToggle_Unchecked(sender, e);
            }
            else
            {
                this.lockBtn2.IconData = Geometry.Parse(global_var.CheckedIconData);

                Color colorPrimary = (Color)ColorConverter.ConvertFromString("#007AFF");
                this.lockBtn2.Foreground = new SolidColorBrush(colorPrimary);
                startupToggle_Checked(sender, e);
            }
        }

        private void ShowLogBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens Log.txt from the application folder with whatever program the shell associates
            // with text files.
            Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Log.txt"));
        }

        private void CleanAllBtn_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is cleared unless the user confirms in the OK/Cancel dialog.
            if (MessageDialog.MessageDialogwithOKCancel(Win_Elite_App.Resources.Resources.LWarning, "/Images/ic_log_warning_attention.png", Win_Elite_App.Resources.Resources.MSG_ResetAllSettingsCloseElite))
            {
                try
                {
                    //Web DB
                    RwIni.WriteValue(global_var.DBSection, global_var.wordToken, "");
                    RwIni.WriteValue(global_var.DBSection, global_var.wordKey, "");
                    RwIni.WriteValue(global_var.DBSection, global_var.wordEmail, "");
                    RwIni.WriteValue(global_var.DBSection, global_var.wordPhoto, "");
                    //Cloud Drive
                    RwIni.WriteValue(global_var.GDSection, global_var.gdToken, "");
                    RwIni.WriteValue(global_var.GDSection, global_var.gdRefreshToken, "");
                    RwIni.WriteValue(global_var.GDSection, global_var.gdExpires, "");
                    RwIni.WriteValue(global_var.GDSection, global_var.wordEmail, "");
                    RwIni.WriteValue(global_var.GDSection, global_var.wordPhoto, "");
                    //General Setting
                    minimizeToggle_Unchecked(sender, e);
                    // Together with the call above, this stores 0 for both startup options and
                    // sets their SettingCompare_after entries to false. It also calls
                    // regStartupTask with false.
                    startupToggle_Unchecked(sender, e);
                    // The OTB key is blanked and its three switches are written as FALSE.
                    RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBKey, "");
                    RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBEnable, "FALSE");
                    RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBHideHint, "FALSE");
                    RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBHideOTBHint, "FALSE");
                    AppLog.LogIN(Win_Elite_App.Resources.Resources.LResetToDefault);

                    // Removes the application's subtree under HKEY_CURRENT_USER; the false
                    // argument means a missing key raises no error.
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Garnovia v3\", false);
                    // Exit ends the process at once with code 0, so the page is never redrawn with
                    // the cleared values.
                    Environment.Exit(0);

                }
                catch (Exception ex)
                {
                    // Any exception stops the sequence at that point. Writes already made stay,
                    // the application keeps running and the error goes to the log.
                    AppLog.LogEX("Restore Default Fail", ex.ToString());
                }
            }
        }

    }
}
