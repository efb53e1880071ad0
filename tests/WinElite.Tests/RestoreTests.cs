/*
 * Tests RestoreProcess against a temporary tree. Backups/Docs holds a mirror of drive-letter
 * folders, and Out is the place they are restored to. Setup ignores progress and wires the finish
 * callback to record the counts {cur, fail, skipped, updated}. It wires the error callback to
 * record the exception. Both callbacks set the same event, so Run waits for either outcome for up
 * to ten seconds. Dispose deletes the whole tree.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Win_Elite_App.Pages.Restore;
using Xunit;

namespace WinElite.Tests
{
    public class RestoreProcessTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID folder per test instance keeps runs apart. Dispose deletes it recursively.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly ManualResetEvent ended = new ManualResetEvent(false);
        private int[] finished;
        private Exception failure;

        private string Backup => Path.Combine(root, "Backups");
        private string Dest => Path.Combine(root, "Out");

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string Write(string path, string text, DateTime time)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            // The last-write time is set explicitly because the KeepNew rule compares the times of
            // backup and destination files.
            File.SetLastWriteTime(path, time);
            return path;
        }

        private RestoreProcess Setup(Overwrite overwrite)
        {
            RestoreProcess process = new RestoreProcess();
            // The plan name "Docs" must match the folder under Backups that the tests fill.
            process.SetupPlanContents(Backup, "Docs", 0, false, Dest, overwrite, "",
                (file, percent, cur, fail, skipped, updated) => { },
                (cur, fail, skipped, updated) => { finished = new[] { cur, fail, skipped, updated }; ended.Set(); },
                message => { failure = message; ended.Set(); });
            return process;
        }

        private void Run(Overwrite overwrite)
        {
            Setup(overwrite).Start();
            // WaitOne returns false after the timeout, so a hang fails the test instead of
            // blocking it.
            Assert.True(ended.WaitOne(10000));
        }

        [Fact]
        public void TheMirrorIsRestoredWithItsSubfoldersUnderTheChosenPlace()
        {
            DateTime time = DateTime.Now.AddDays(-1);
            Write(Path.Combine(Backup, "Docs", "C", "Users", "A", "a.txt"), "a", time);
            Write(Path.Combine(Backup, "Docs", "C", "Users", "A", "Sub", "b.txt"), "b", time);
            Write(Path.Combine(Backup, "Docs", "D", "c.txt"), "c", time);

            // Docs/C/Users/A/... comes back as Out/C/Users/A/..., with subfolders kept. All three
            // files count as finished, with none failed, skipped or updated.
            Run(Overwrite.KeepNew);

            Assert.Null(failure);
            Assert.Equal(new[] { 3, 0, 0, 0 }, finished);
            Assert.Equal("a", File.ReadAllText(Path.Combine(Dest, "C", "Users", "A", "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(Dest, "C", "Users", "A", "Sub", "b.txt")));
            Assert.Equal("c", File.ReadAllText(Path.Combine(Dest, "D", "c.txt")));
        }

        [Theory]
        [InlineData((int)Overwrite.KeepNew, "backup", "newer", 1, 1)]
        [InlineData((int)Overwrite.OverWrite, "backup", "backup", 0, 2)]
        [InlineData((int)Overwrite.Skip, "older", "newer", 2, 0)]
        public void FilesAlreadyThereFollowTheOverwriteRule(int overwrite, string olderAfter, string newerAfter, int skipped, int updated)
        {
            DateTime time = DateTime.Now.AddDays(-1);
            Write(Path.Combine(Backup, "Docs", "C", "older.txt"), "backup", time);
            Write(Path.Combine(Backup, "Docs", "C", "newer.txt"), "backup", time);
            string older = Write(Path.Combine(Dest, "C", "older.txt"), "older", time.AddHours(-1));
            string newer = Write(Path.Combine(Dest, "C", "newer.txt"), "newer", time.AddHours(1));

            Run((Overwrite)overwrite);

            Assert.Equal(new[] { 2, 0, skipped, updated }, finished);
            Assert.Equal(olderAfter, File.ReadAllText(older));
            Assert.Equal(newerAfter, File.ReadAllText(newer));
        }

        [Fact]
        public void AMissingBackupIsReportedAsAFailure()
        {
            // Backups exists but Docs does not. The run reports a FileNotFoundException through
            // the error callback and never calls finish.
            Directory.CreateDirectory(Backup);

            Run(Overwrite.KeepNew);

            Assert.Null(finished);
            Assert.IsType<FileNotFoundException>(failure);
        }

        [Fact]
        public void ACanceledRunWritesNothingAndNeverFinishes()
        {
            Write(Path.Combine(Backup, "Docs", "C", "a.txt"), "a", DateTime.Now);
            RestoreProcess process = Setup(Overwrite.KeepNew);
            // Pausing before Start holds the worker. RestoreCanceled must still let that thread
            // end, while neither callback fires and Out is never created.
            process.Pause();
            process.Start();

            process.RestoreCanceled();

            // The run itself ends; a paused one would still wait.
            Thread run = (Thread)typeof(RestoreProcess).GetField("current_thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(process);
            // The private worker thread is read by reflection so the test can join it directly.
            Assert.True(run.Join(5000));
            Assert.False(ended.WaitOne(1000));
            Assert.False(Directory.Exists(Dest));
        }
    }
}
