using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Win_Elite_App;
using Xunit;

namespace WinElite.Tests
{
    /// <summary>
    /// Mono's emulated registry can lose a value written while another test creates keys beside
    /// it, so these tests run on their own, after the others.
    /// </summary>
    [CollectionDefinition("Backup plans in the registry", DisableParallelization = true)]
    public class BackupRegistryCollection
    {
    }

    /// <summary>
    /// The schedule rule of the backup plans, over plan keys written the way BackupPlanWindow
    /// writes them. (BackupProcess, BackupPlanWindow and BackupPg load WPF types, and
    /// BackupProcess's exclusion list needs Windows folders, so they do not run under Mono.)
    /// </summary>
    [Collection("Backup plans in the registry")]
    public class BackupScheduleTests : IDisposable
    {
        private const string PlanRoot = @"SOFTWARE\Garnovia v3\BackupPlan";
        private readonly List<string> ids = new List<string>();

        public void Dispose()
        {
            using (RegistryKey root = Registry.CurrentUser.OpenSubKey(PlanRoot, true))
            {
                foreach (string id in ids)
                    root.DeleteSubKey(id, false);
            }
        }

        private string WritePlan(int scheduleType, string time, string dayOfWeek = "0000000", string dayOfMonth = "00000000000000000000000000000000")
        {
            string id = new Random().Next(100000000, int.MaxValue).ToString();
            ids.Add(id);
            using (RegistryKey plan = Registry.CurrentUser.CreateSubKey(PlanRoot + @"\" + id))
            {
                plan.SetValue("Name", "plan " + id, RegistryValueKind.String);
                plan.SetValue("ScheduleType", scheduleType, RegistryValueKind.DWord);
                plan.SetValue("ScheduleTime", time, RegistryValueKind.String);
                plan.SetValue("ScheduleDayOfWeek", dayOfWeek, RegistryValueKind.String);
                plan.SetValue("ScheduleDayOfMonth", dayOfMonth, RegistryValueKind.String);
            }
            return id;
        }

        /// <summary>The IDs of this test's plans that are due at the time.</summary>
        private List<string> DueAt(DateTime now)
        {
            List<string> launched = new List<string>();
            BackupSchedule.LaunchDuePlans(now, launched.Add);
            // Mono's Path does not split at '\', so the whole key name may come back.
            return launched.Select(name => name.Substring(name.LastIndexOf('\\') + 1)).Where(ids.Contains).ToList();
        }

        [Fact]
        public void DailyPlanRunsAtItsMinuteOnlyAndManualPlanNever()
        {
            string daily = WritePlan(1, "02:30 PM");
            WritePlan(0, "02:30 PM");

            Assert.Equal(new[] { daily }, DueAt(new DateTime(2024, 5, 6, 14, 30, 40)));
            Assert.Empty(DueAt(new DateTime(2024, 5, 6, 2, 30, 0)));
            Assert.Empty(DueAt(new DateTime(2024, 5, 6, 14, 31, 0)));
        }

        [Fact]
        public void WeeklyPlanRunsOnItsMarkedWeekdaysOnly()
        {
            // Sunday first: Monday and Friday.
            string weekly = WritePlan(2, "08:05 AM", dayOfWeek: "0100010");

            Assert.Equal(new[] { weekly }, DueAt(new DateTime(2024, 5, 6, 8, 5, 0)));
            Assert.Equal(new[] { weekly }, DueAt(new DateTime(2024, 5, 10, 8, 5, 0)));
            Assert.Empty(DueAt(new DateTime(2024, 5, 5, 8, 5, 0)));
            Assert.Empty(DueAt(new DateTime(2024, 5, 7, 8, 5, 0)));
        }

        [Fact]
        public void MonthlyPlanRunsOnItsMarkedDaysOnly()
        {
            char[] days = new string('0', 32).ToCharArray();
            days[15] = '1';
            days[31] = '1';
            string monthly = WritePlan(3, "11:00 PM", dayOfMonth: new string(days));

            Assert.Equal(new[] { monthly }, DueAt(new DateTime(2024, 5, 15, 23, 0, 0)));
            Assert.Equal(new[] { monthly }, DueAt(new DateTime(2024, 5, 31, 23, 0, 0)));
            Assert.Empty(DueAt(new DateTime(2024, 5, 14, 23, 0, 0)));
            Assert.Empty(DueAt(new DateTime(2024, 5, 1, 23, 0, 0)));
        }
    }
}
