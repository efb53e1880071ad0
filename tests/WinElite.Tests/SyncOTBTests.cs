using System;
using System.IO;
using Win_Elite_App;
using Win_Elite_App.Pages.OTB;
using Xunit;

namespace WinElite.Tests
{
    /// <summary>
    /// The sync rules live in SyncPg, a WPF UserControl, and cannot be reached here.
    /// </summary>
    public class SyncOTBTests : IDisposable
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void OneTouchSettingsReadBackUnderTheKeysThePollReads()
        {
            RWIni setup = new RWIni(path);
            setup.WriteValue(global_var.IniOTBSection, global_var.IniOTBHelp, "OTB_ESD360.png");
            setup.WriteValue(global_var.IniOTBSection, global_var.IniOTBKey, "Photos");
            setup.WriteValue(global_var.IniOTBSection, global_var.IniOTBHelpDone, "TRUE");
            setup.WriteValue(global_var.IniOTBSection, global_var.IniOTBType, "SMI");
            setup.WriteValue(global_var.IniOTBSection, global_var.IniOTBEnable, "FALSE");

            RWIni poll = new RWIni(path);
            Assert.Equal("Photos", poll.ReadValue("OTBPlan", "Name"));
            Assert.Equal("OTB_ESD360.png", poll.ReadValue(global_var.IniOTBSection, global_var.IniOTBHelp));
            Assert.Equal("TRUE", poll.ReadValue(global_var.IniOTBSection, global_var.IniOTBHelpDone));
            Assert.Equal("SMI", poll.ReadValue(global_var.IniOTBSection, global_var.IniOTBType));
            Assert.Equal("FALSE", poll.ReadValue(global_var.IniOTBSection, global_var.IniOTBEnable));
        }

        [Fact]
        public void RestartingAServiceThatIsNotInstalledDoesNotThrow()
        {
            RebootService rs = new RebootService();
            rs.stopService("NoSuchService" + Guid.NewGuid().ToString("N"));
            rs.startService("NoSuchService" + Guid.NewGuid().ToString("N"));
        }
    }
}
