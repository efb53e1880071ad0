/*
 * Shows the progress of a real-time sync in a small window in the bottom-right corner, then fades
 * the window out and closes it. Callers report progress through UpdateUI, which changes the text
 * on the UI thread and switches to PlanFinish at 100 percent. FailedUIHandle is the failure path.
 * Both end paths set CopyCompleted, after which UpdateUI ignores further progress, and both start
 * CloseAnimation, whose completion closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Timers;
namespace Win_Elite_App.Pages.Sync
{
    /// <summary>
    /// SyncTaskWindow.xaml 的互動邏輯
    /// </summary>
    public partial class SyncTaskWindow : Window
    {
        public string s_ID = String.Empty;

        /// <summary>
        /// Set once the sync has finished or failed; UpdateUI checks it so that late progress
        /// reports cannot overwrite the final message.
        /// </summary>
        public bool CopyCompleted = false;

        private System.Timers.Timer delayTimer;

        public bool b_FirstRealtime = false;

        public SyncTaskWindow(SyncPg sync)
        {
            InitializeComponent();
            InfoTB.Text = Win_Elite_App.Resources.Resources.LRealTimeSync;
        }

        public void CloseAnimation()
        {
            // Fades TaskWindow's opacity from 1 to 0 over 3 seconds, and only when the fade
            // completes does TaskClosing close the window, so the final text stays readable while
            // it fades.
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
            this.Close();
        }

        public void FailedUIHandle()
        {
            // Set before the UI update, so any progress report that arrives while the failure text
            // is being shown is dropped.
            CopyCompleted = true;
            this.Dispatcher.Invoke(new Action(() =>
            {
                InfoTB.Text = Win_Elite_App.Resources.Resources.SyncFailed;
                CloseAnimation();
            }));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Puts the window in the bottom-right of the work area (the screen without the
            // taskbar), 20 pixels above its bottom edge; for example, a 1920x1040 work area and a
            // 300x120 window give Left 1620 and Top 900.
            Rect desktopWorkingArea = SystemParameters.WorkArea;
            Left = desktopWorkingArea.Right - Width;
            Top = desktopWorkingArea.Bottom - Height - 20;
        }

        public void UpdateUI(double percent)
        {
            if (CopyCompleted)
            {
                return;
            }
            if (percent < 100)
            {
                // Dispatcher.Invoke waits until the UI thread has run the update, so a caller on a
                // worker thread finds the new text set when the call returns.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // The percentage is shown with up to two decimals, so 42.456 appears as 42.46.
                    InfoTB.Text = (Win_Elite_App.Resources.Resources.LRealTimeSync + ":" + percent.ToString("#.##") + "%");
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
                InfoTB.Text = Win_Elite_App.Resources.Resources.SyncSuccessfully;
                CloseAnimation();
            }));
            CopyCompleted = true;
        }

    }
}
