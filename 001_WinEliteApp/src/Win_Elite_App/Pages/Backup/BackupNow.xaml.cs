/*
 * Builds the back-up-now dialog for one plan ID. The constructor gets the plan's name, size and
 * destination figure from a new BackupProcess, hands the process this control to report to, and
 * checks space before the dialog is shown. The result goes into the shared
 * global_var.bBackupCheckFail, which the Loaded handler then reads, so the constructor must run
 * first. UpdateUI, PlanFinish and FailedUIHandle queue their changes on the control's dispatcher,
 * so any thread may call them.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Win_Elite_App.Pages.Backup
{
    /// <summary>
    /// The content of the Back-up-now dialog: sets up the plan, checks the destination
    /// (global_var.bBackupCheckFail) and, once shown, runs the backup and shows its progress.
    /// </summary>
    public partial class BackupNow : UserControl
    {
        public BackupProcess backupProcess;
        public bool IsBackupFinished = false;

        public BackupNow(string ID)
        {
            InitializeComponent();
            backupProcess = new BackupProcess();
            string[] plan = backupProcess.SetupPlanContents(ID);
            backupProcess.SetUIWindow(this);
            PlanNameTB.Text = plan[0];
            PlanSizeTB.Text = Win_Elite_App.Resources.Resources.LTotalFileSize + ": " + plan[1];
            FreeSpaceTB.Text = Win_Elite_App.Resources.Resources.LDestination + ": " + backupProcess.s_PlanDest + " (" + plan[2] + ")";

            BackupProcess.DestinationStatus status = backupProcess.CheckSizeEnough();
            global_var.bBackupCheckFail = !status.EnoughSpace;
            // When the destination still exists the message is that space is short; otherwise it
            // asks for the drive to be reinserted.
            if (global_var.bBackupCheckFail)
            {
                MessageDialog.MessageDialogwithOK(Win_Elite_App.Resources.Resources.LInformation, "/Images/ic_log_fail.png",
                    status.DesinationExist ? Win_Elite_App.Resources.Resources.MSG_DiskSpacenotEnough : Win_Elite_App.Resources.Resources.MSG_PleaseReinsert);
            }
        }

        // The process closes the dialog when it ends, so it starts only once the dialog is up.
        private void BackupNow_Loaded(object sender, RoutedEventArgs e)
        {
            if (global_var.bBackupCheckFail)
                FailedUIHandle();
            else
                backupProcess.Start();
        }

        public void UpdateUI(string file, double percent)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                FileTB.Text = file;
                // A NaN percent leaves the bar at its last value.
                if (!double.IsNaN(percent))
                    CopyProgress.Value = percent;
            }));
        }

        public void PlanFinish()
        {
            // This is set before the queued UI change, so it already reads true when the method
            // returns.
            IsBackupFinished = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                CopyProgress.Value = 100;
                StatusTB.Text = Win_Elite_App.Resources.Resources.MSG_BackupCompleted;
            }));
        }

        public void FailedUIHandle()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                StatusTB.Text = Win_Elite_App.Resources.Resources.LFailed;
            }));
        }
    }
}
