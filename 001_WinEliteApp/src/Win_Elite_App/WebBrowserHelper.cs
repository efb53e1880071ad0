using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Win_Elite_App
{
    public static class WebBrowserHelper
    {
        /// <summary>
        /// Makes the WebBrowser control of this program render as Internet Explorer 11 instead
        /// of the IE7 mode it has by default (FEATURE_BROWSER_EMULATION of the current user).
        /// </summary>
        public static void FixBrowserVersion()
        {
            try
            {
                string exeName = System.IO.Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                {
                    key.SetValue(exeName, 11001, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                AppLog.LogCrash(ex.ToString());
            }
        }
    }
}
