namespace Win_Elite_App
{
    /// <summary>
    /// Notifications for a drive that was inserted locked. Windows 10 toasts (WinRT) can't be
    /// built for this program here, so this is a plain stand-in for the toast host: the
    /// notification is shown as the tray icon's balloon, which Windows 10 and 11 show as a toast.
    /// </summary>
    public static class ToastManager
    {
        public static bool IsWindows10()
        {
            return global_var.windowsOS == WhatEvent.OS_Win10 || global_var.windowsOS == WhatEvent.OS_Win11;
        }

        public static void InteractiveToastForInsertDevice(string appId)
        {
            if (MainWindow.ni != null)
            {
                MainWindow.ni.ShowBalloonTip(10000);
            }
        }
    }
}
