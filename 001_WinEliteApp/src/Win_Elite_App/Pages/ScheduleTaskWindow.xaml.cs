/*
 * Shows a small corner window that runs one backup plan, loaded by ID into a BackupProcess that is
 * given a reference to this window. A one-second System.Timers timer delays the start; its handler
 * runs on a pool thread, checks free space, and either starts the backup or reports a failure.
 * UpdateUI, PlanFinish and FailedUIHandle do their UI work through Dispatcher.Invoke, so they can
 * be called off the UI thread. Finishing or failing fades the window out over three seconds and
 * then closes it. Closing it by hand before the copy completes counts as a failure.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Win_Elite_App.Pages;
using Win_Elite_App.Resources;
using Timer = System.Timers.Timer;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Media.Animation;
using System.Windows.Forms;
using Win_Elite_App.Pages.Backup;
using ListView = System.Windows.Controls.ListView;
using Screen = System.Windows.Forms.Screen;
using FileAttributes = System.IO.FileAttributes;
using System.IO;
using System.Windows.Threading;
using Win_Elite_App.Content;

namespace Win_Elite_App.Pages
{
    /// <summary>
    /// ScheduleTaskWindow.xaml 的互動邏輯
    /// </summary>
    public partial class ScheduleTaskWindow : Window
    {
        public string s_ID = string.Empty; //schedule plan id
        BackupProcess backupProcess = new BackupProcess();

        /// <summary>
        /// Set only by PlanFinish, after its synchronous UI update has run. CloseBtn_Click reports
        /// a failure while this is still false.
        /// </summary>
        public bool CopyCompleted = false;

        private Timer delayTimer;
        /// <summary>
        /// When true, UpdateUI keeps showing the plain real-time label with no percentage.
        /// </summary>
        public bool b_FirstRealtime = false;
        /// <summary>
        /// Assigned by the caller. PlanFinish asks it to refresh the backup page's plans only when
        /// it is not null.
        /// </summary>
        public MainWindow _mainWnd;
        public ScheduleTaskWindow(string ID, bool FirstRealtime = false)
        {
            InitializeComponent();
            if (FirstRealtime)
            {
                InfoTB.Text = Win_Elite_App.Resources.Resources.LRealTimeBackup;
            }
            else
            {
                InfoTB.Text = Win_Elite_App.Resources.Resources.LScheduleBackup;
            }
            this.b_FirstRealtime = FirstRealtime;
            this.backupProcess.SetupPlanContents(ID);
            this.backupProcess.SetTaskWindow(this);
            // Elapsed is raised on a thread-pool thread, so DelayedStart must reach UI elements
            // only through the dispatcher-based methods.
            this.delayTimer = new Timer();
            this.delayTimer.Interval = 1000; 
            this.delayTimer.Elapsed += DelayedStart;
            this.delayTimer.Start();
        }

        public void DelayedStart(object sender, EventArgs e)
        {
            // The handler detaches itself and stops the timer on the first tick, so the size check
            // and the backup start run once.
            this.delayTimer.Elapsed -= DelayedStart;
            this.delayTimer.Stop();

            // EnoughSpace chooses the path. True sets BackupMode to "Schedule Backup", also for
            // real-time runs, and starts the copy. False records a failure and shows the failed
            // state, which then fades out.
            var NotEnough = this.backupProcess.CheckSizeEnough();
            if (NotEnough.EnoughSpace)
            {
                global_var.BackupMode = "Schedule Backup";
                this.backupProcess.Start();
            }
            else
            {
                this.backupProcess.BackupFailed(true);
                FailedUIHandle();
            }
        }

        /// <summary>
        /// Fades the TaskWindow element's Opacity from 1 to 0 over 3000 ms and closes the window
        /// when the animation completes. It must run on the UI thread, and both callers invoke it
        /// inside Dispatcher.Invoke.
        /// </summary>
        public void CloseAnimation()
        {
            DoubleAnimation an = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(3000)
            };
            an.Completed += TaskClosing;
            Storyboard.SetTarget(an, this.TaskWindow);
            Storyboard.SetTargetProperty(an, new PropertyPath(UIElement.OpacityProperty));
            Storyboard sb = new Storyboard
            {
                Children = { an }
            };
            sb.Begin();
        }

        public void TaskClosing(object sender, EventArgs e)
        {
            Close();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Detaching and stopping first keeps a pending tick from starting a backup after the
            // window is closed.
            this.delayTimer.Elapsed -= DelayedStart;
            this.delayTimer.Stop();
            if (!CopyCompleted)
            {
                this.backupProcess.BackupFailed(true);
            }

            Close();
        }

        public void FailedUIHandle()
        {
            this.Dispatcher.Invoke(() =>
            {
                this.InfoTB.Text = Win_Elite_App.Resources.Resources.LFailed;
                CloseAnimation();

            }
            );
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Places the window at the right edge of the primary work area (the area outside the
            // taskbar), 20 units above its bottom. For example, a 1920x1040 work area and a
            // 300x100 window give Left 1620 and Top 920.
            System.Windows.Rect workingArea = SystemParameters.WorkArea;
            this.Left = workingArea.Right - this.Width;
            this.Top = workingArea.Bottom - this.Height - 20;
        }
       
        /// <summary>
        /// A value of 100 or more hands off to PlanFinish; lower values only refresh the label. The
        /// "#.##" format turns 42.567 into "42.57", and 0 into an empty string, which shows as
        /// ":%".
        /// </summary>
        public void UpdateUI(double percent)
        {
            if (percent < 100)
            {
                this.Dispatcher.Invoke(() =>
                {
                    if (b_FirstRealtime)
                    {                           
                        this.InfoTB.Text = Win_Elite_App.Resources.Resources.LRealTimeBackup;
                    }
                    else
                    {
                        this.InfoTB.Text = Win_Elite_App.Resources.Resources.LScheduleBackup + ":" + percent.ToString("#.##") + "%";
                    }

                }
                );
            }
            else
            {
                PlanFinish();
            }
        }

        
        /// <summary>
        /// Invoke is synchronous, so the label, the fade-out, the plan refresh and both global
        /// flags are all done before CopyCompleted becomes true.
        /// </summary>
        public void PlanFinish()
        {
            this.Dispatcher.Invoke(() =>
            {
                this.InfoTB.Text = Win_Elite_App.Resources.Resources.MSG_BackupCompleted;
                CloseAnimation();

                //Trigger update backup pg.
                if (_mainWnd != null)
                {
                    this._mainWnd.TriggerBackupPgUpdatePlans();
                }

                global_var.bNewRealtimeBackupPass = true;
                global_var.bNewRealtimeBackupPassBackupPage = true;
            }
            );

            CopyCompleted = true;
        }
    }
}
