using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using FirstFloor.ModernUI.Windows.Controls;
using FirstFloor.ModernUI.Windows.Navigation;
using Microsoft.Win32;
using Win_Elite_App.Content;
using Win_Elite_App.Pages;
using Win_Elite_App.Pages.Backup;
using Win_Elite_App.Utilities;

namespace Win_Elite_App
{
    /// <summary>
    /// The starters of the backup plans: the schedule timer, the one-touch poll and the plans
    /// that a shortcut or a second start hands over.
    /// </summary>
    public partial class MainWindow
    {
        private System.Timers.Timer ScheduleTimer;
        private String lastCheckScheduleTime = String.Empty;
        private Object _locker = new Object();
        public System.Timers.Timer OTB_Timer;
        private Object otb_locker = new Object();

        partial void StartBackupStarters()
        {
            //start scheduled timer
            ScheduleTimer = new System.Timers.Timer();
            // The schedule check runs every 10 s, which is well under a minute, so no scheduled
            // minute is missed.
            ScheduleTimer.Interval = 10000;
            ScheduleTimer.Elapsed += new System.Timers.ElapsedEventHandler(ScheduleTimerHandler);
            ScheduleTimer.Start();

            //start otb timer
            OTB_Timer = new System.Timers.Timer();
            // The one-touch button is polled every 100 ms.
            OTB_Timer.Interval = 100;
            OTB_Timer.Elapsed += new System.Timers.ElapsedEventHandler(this.OTBTimerHandler);
            OTB_Timer.Start();

            // Realtime plans are watched from the start, with the product present; the Backup
            // page replaces these watchers when it loads.
            if (CheckProduct.bTranscendUSB)
                new BackupPg().GetRealTimeBackupPlans();
        }

        #region "OTB Event"
        public void OTBTimerHandler(object sender, EventArgs e)
        {
            lock (otb_locker)
            {
                try
                {
                    // The timer polls every 100 ms, and the lock keeps ticks from running the
                    // check at the same time. After a trigger, the 3 s sleep holds the lock, so a
                    // held button is not reported again for that time.
                    if (global_var.OTBDevice_Monitor.GetOTB())
                    {

                        Gtracker.trackEventAsync(Category.OTBAction, WhatEvent.OTBTriggered, null, null);
                        AppLog.LogIN("OTB Triggered");

                        //do One Touch Backup
                        if (((App)Application.Current).Copying == true)
                        {
                            System.Windows.MessageBox.Show(Win_Elite_App.Resources.Resources.MSG_BackupProcessing, "Harbor Backup", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            RegistryKey plansKey = null;
                            plansKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Garnovia v3\BackupPlan");

                            // The one-touch plan is stored in Setting.ini by display name. It is
                            // resolved to its registry GUID by matching the "Name" value of each
                            // plan key, and the first match wins.
                            String OTBtriggeredPlanName = RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBKey);
                            String OTBtriggeredPlanGUID = string.Empty;

                            foreach (string item in plansKey.GetSubKeyNames())
                            {
                                RegistryKey planKey = plansKey.OpenSubKey(item);

                                string s_name = planKey.GetValue("Name") as string;

                                if (s_name != null && s_name.Equals(OTBtriggeredPlanName))
                                {
                                    OTBtriggeredPlanGUID = Path.GetFileNameWithoutExtension(planKey.Name);
                                    break;
                                }
                            }

                            // Nothing is started when no plan carries the configured name,
                            // including when the ini entry is empty and no plan has an empty name.
                            if (OTBtriggeredPlanGUID != null && OTBtriggeredPlanGUID != String.Empty)
                            {
                                Dispatcher.BeginInvoke(new Action(() => TriggerShortCutPlan(OTBtriggeredPlanGUID)));
                            }
                        }
                        System.Threading.Thread.Sleep(3000);
                    }


                }
                catch (Exception)
                {

                }
            }

        }
        #endregion

        #region "Schedule Event"
        public void ScheduleTimerHandler(object sender, EventArgs e)
        {
            DateTime now = DateTime.Now;
            string time_now = BackupSchedule.MinuteText(now);

            // System.Timers callbacks run on thread-pool threads and can overlap, so the
            // compare-and-update of lastCheckScheduleTime is done under a lock.
            lock (_locker)
            {
                // The timer fires every 10 s, so one minute string is seen about six times.
                // Remembering the last minute handled makes each schedule fire only once per
                // minute. The very first tick records the minute and also falls through to the
                // check.
                if (lastCheckScheduleTime == String.Empty)
                {
                    lastCheckScheduleTime = time_now;
                }
                else
                {
                    if (lastCheckScheduleTime.Equals(time_now))
                    {
                        return;
                    }
                    else
                    {
                        lastCheckScheduleTime = time_now;
                    }
                }
            }


            // Scheduled plans run only with the product present, as the menu and shortcuts.
            if (CheckProduct.bTranscendUSB)
                BackupSchedule.LaunchDuePlans(now, LaunchScheduledWork);
        }
        #endregion

        public void LaunchScheduledWork(String ID)
        {
            Dispatcher.BeginInvoke(
           new Action(() =>
           {
               ScheduleTaskWindow _schTask = new ScheduleTaskWindow(ID, false);
               _schTask._mainWnd = this;
               _schTask.Visibility = Visibility.Visible;
               _schTask.Show();
           }));
        }

        public void TriggerBackupPgUpdatePlans()
        {
            BackupPg backupPg = ShownBackupPg();
            if (backupPg != null)
                backupPg.LoadPlans();
        }

        partial void TriggerShortCutPlan(string planGuid)
        {
            // The plan runs on the Backup page, which the menu opens only with the product present.
            if (!CheckProduct.bTranscendUSB)
            {
                System.Windows.MessageBox.Show(Win_Elite_App.Resources.Resources.MSG_InsertServiceLock, "Harbor Backup", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (ShownBackupPg() == null)
                LoremIpsumList.Current.gobackup();
            // The frame shows the page once it has loaded it.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                BackupPg backupPg = ShownBackupPg();
                if (backupPg != null)
                    backupPg.ShortCutTriggerBackup(planGuid);
            }));
        }

        /// <summary>
        /// The Backup page that the menu shows now, or null.
        /// </summary>
        private BackupPg ShownBackupPg()
        {
            ModernFrame frame = NavigationHelper.FindFrame("_top", LoremIpsumList.Current);
            return frame == null ? null : frame.Content as BackupPg;
        }
    }

    /// <summary>
    /// The schedule rule: which plans are due at a given minute.
    /// </summary>
    public static class BackupSchedule
    {
        /// <summary>
        /// The time is formatted to the minute in en-US 12-hour form, e.g. "02:30 PM". It must
        /// match the ScheduleTime strings stored in the registry exactly, so the culture must
        /// not follow the user's locale.
        /// </summary>
        public static string MinuteText(DateTime now)
        {
            return now.ToString("hh:mm tt", CultureInfo.CreateSpecificCulture("en-US"));
        }

        /// <summary>
        /// Calls launch with the ID of each plan whose schedule falls on this minute.
        /// </summary>
        public static void LaunchDuePlans(DateTime now, Action<string> launch)
        {
            string time_now = MinuteText(now);

            RegistryKey plansKey = null;
            plansKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Garnovia v3\BackupPlan");

            foreach (string item in plansKey.GetSubKeyNames())
            {
                RegistryKey planKey = plansKey.OpenSubKey(item);

                // ScheduleType is unboxed straight to int, so a plan key without it, or with a
                // non-DWORD value, throws. There is no catch here, so the rest of the plans for
                // this tick are skipped.
                int ScheduleType = (int)planKey.GetValue("ScheduleType");
                // 0 means no schedule; 1 runs daily, 2 on marked weekdays, 3 on marked days of the
                // month.
                if (ScheduleType == 0)
                    continue;

                string ScheduleTime = planKey.GetValue("ScheduleTime") as string;
                string guid = Path.GetFileNameWithoutExtension(planKey.Name);

                if (time_now.Equals(ScheduleTime))
                {
                    switch (ScheduleType)
                    {
                        case 1:
                            launch(guid);
                            break;
                        case 2:
                            String dayOfWeek = planKey.GetValue("ScheduleDayOfWeek") as string;
                            // ScheduleDayOfWeek is a string of '0'/'1' flags indexed by DayOfWeek,
                            // where Sunday = 0. For example, "0100000" runs on Mondays only. A
                            // string shorter than 7 characters throws on later days.
                            if (dayOfWeek[(int)now.DayOfWeek].Equals('1'))
                            {
                                launch(guid);
                            }
                            break;
                        case 3:
                            String dayOfMonth = planKey.GetValue("ScheduleDayOfMonth") as string;
                            // The index is now.Day, which runs 1..31, so flag 0 is never
                            // read. The string needs at least 32 characters; for example, the 15th
                            // checks character 15.
                            if (dayOfMonth[now.Day].Equals('1'))
                            {
                                launch(guid);
                            }
                            break;
                    }

                }


            }
        }
    }
}
