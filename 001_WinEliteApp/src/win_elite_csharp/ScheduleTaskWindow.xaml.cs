/*
 * Runs one backup plan in a small corner window. The constructor loads the plan by ID into a
 * BackupProcess, registers this window with it and starts a one-second timer. When the timer
 * fires, DelayedStart checks free space and either starts the backup or marks it failed and shows
 * the failure. Progress arrives through UpdateUI, which hands off to PlanFinish at 100 percent,
 * and both the finish and failure paths fade the window out and close it. Closing early with the
 * close button cancels a pending start and marks an unfinished backup as failed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Timers;
namespace win_elite_csharp
{
    /// <summary>
    /// ScheduleTaskWindow.xaml 的互動邏輯
    /// </summary>
    public partial class ScheduleTaskWindow : Window
    {
        public string s_ID = String.Empty;

        public bool CopyCompleted = false;

        private BackupProcess backupProcess = new BackupProcess();

        public MainWindow _mainWnd;

        private System.Timers.Timer delayTimer;

        /// <summary>
        /// True for a real-time backup; UpdateUI then shows only the real-time label, without a
        /// percentage.
        /// </summary>
        public bool b_FirstRealtime = false;

        public ScheduleTaskWindow(string ID, bool FirstRealtime = false)
        {
            InitializeComponent();

            if (FirstRealtime)
            {
                InfoTB.Text = ((string)Application.Current.FindResource("LRealTimeBackup"));
            }
            else { 
                InfoTB.Text = ((string)Application.Current.FindResource("LScheduleBackup"));
            }
            b_FirstRealtime = FirstRealtime;
            // The plan is loaded and the window registered before the timer starts, so
            // DelayedStart can rely on both.
            backupProcess.SetupPlanContents(ID);
            backupProcess.SetTaskWindow(this);

            //Delay 1s then check size
            delayTimer = new System.Timers.Timer();
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so DelayedStart runs off
            // the UI thread and every text change has to go through the dispatcher.
            delayTimer.Interval = 1000;
            delayTimer.Elapsed += DelayedStart;

            delayTimer.Start();
        }

        public void DelayedStart(object sender, EventArgs e) {
            // Unhooking and stopping make the timer fire only once; with the default AutoReset it
            // would otherwise raise Elapsed every second.
            delayTimer.Elapsed -= DelayedStart;
            delayTimer.Stop();
            if (backupProcess.CheckSizeEnough().EnoughSpace)
            {
                backupProcess.Start();
            }
            else { 
                // A lack of space is recorded as a failure in the backup process first, and only
                // then shown with the fading failure message.
                backupProcess.BackupFailed(true);
                FailedUIHandle();
            }

        }

        public void CloseAnimation()
        {
            System.Windows.Media.Animation.DoubleAnimation animation = new System.Windows.Media.Animation.DoubleAnimation();
            animation.From = 1;
            animation.To = 0.0;
            animation.Duration = TimeSpan.FromMilliseconds(3000);
            animation.Completed += new EventHandler(TaskClosing);
            System.Windows.Media.Animation.Storyboard.SetTarget(animation, TaskWindow);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(animation,
            new PropertyPath(System.Windows.Controls.TextBox.OpacityProperty));

            System.Windows.Media.Animation.Storyboard LVstoryboard = new System.Windows.Media.Animation.Storyboard();
            LVstoryboard.Children.Add(animation);
            LVstoryboard.Begin();
        }

        public void TaskClosing(object sender, EventArgs e)
        {
            this.Close();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Stopping the timer first means that closing within the first second cancels the
            // backup before it starts.
            delayTimer.Elapsed -= DelayedStart;
            delayTimer.Stop();
            if (!CopyCompleted) {
                backupProcess.BackupFailed(true);
            }
            this.Close();
        }

        public void FailedUIHandle()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                InfoTB.Text = ((string)Application.Current.FindResource("LFailed"));
                CloseAnimation();
            }));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Rect desktopWorkingArea = SystemParameters.WorkArea;
            Left = desktopWorkingArea.Right - Width;
            Top = desktopWorkingArea.Bottom - Height - 20;
        }

        public void UpdateUI(double percent)
        {
            if (percent < 100)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // In real-time mode the label stays fixed, and the percentage is ignored.
                    if (b_FirstRealtime)
                    {
                        InfoTB.Text = ((string)Application.Current.FindResource("LRealTimeBackup"));
                    }
                    else
                    {
                        // Scheduled backups show the percentage with up to two decimals, so 42.456
                        // appears as 42.46.
                        InfoTB.Text = ((string)Application.Current.FindResource("LScheduleBackup") + ":" + percent.ToString("#.##") + "%");
                    }
                }));
            }
            else
            {
                PlanFinish();
                return;
            }
        }

        public void PlanFinish()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                InfoTB.Text = ((string)Application.Current.FindResource("MSG_BackupCompleted"));
                CloseAnimation();

                // Asks the main window, when one has been assigned, to refresh its backup page
                // once the backup has completed.
                if (_mainWnd != null)
                {
                    _mainWnd.TriggerBackupPg();
                }

            }));
            CopyCompleted = true;
        }

    }
}
