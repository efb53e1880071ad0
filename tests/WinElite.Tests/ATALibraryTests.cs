/*
 * Checks that the ATA and SCSI wrappers report failure through a false return, or a message in
 * their error string, instead of throwing, when they are given an invalid handle, a drive that
 * cannot be opened, or a password that does not fit.
 */
using System;
using ATALibrary;
using Xunit;

namespace WinElite.Tests
{
    public class ATALibraryTests
    {
        [Fact]
        public void CommandsOnAnInvalidHandleFailWithoutThrowing()
        {
            // -1 is the Win32 INVALID_HANDLE_VALUE, so every command below is tried on a handle
            // that the system will reject.
            IntPtr invalid = new IntPtr(-1);
            byte[] buffer = new byte[512];
            ATAClass ata = new ATAClass();
            Assert.False(ATAClass.ReadID_SCSI(invalid, ref buffer));
            Assert.False(ata.ReadSMART_SCSI(invalid, ref buffer));
            Assert.False(ata.SetPassword_STD(invalid, ref buffer));
            Assert.False(ata.UnlockPassword_STD(invalid, ref buffer));
            Assert.False(ata.DisablePassword_STD(invalid, ref buffer));
            Assert.False(ata.ReadASMFW_SCSI(IntPtr.Zero, ref buffer));
            Assert.False(ATAClass.CloseHandle(invalid));
        }

        [Fact]
        public void SecurityCommandsReportFailureForADriveThatCannotBeOpened()
        {
            string error = "";
            // PhysicalDrive99 is a drive number that is not expected to exist, so opening the
            // device fails before any command is sent.
            Assert.False(new ATAapi().SCSI_SetDiskLock(0, "secret", @"\\.\PhysicalDrive99", ref error));
            byte[] id = new byte[512];
            Assert.False(ATAapi.SCSI_GetDiskIDInfo(@"\\.\PhysicalDrive99", ref id));
        }

        [Fact]
        public void PasswordsTooLongForTheBlockAreReportedAsErrors()
        {
            string error = "";
            // 33 characters is one more than the 32-byte password field of the ATA security
            // commands.
            Assert.False(new SM2320api().SCSI_SetDiskUnLock(0, new string('x', 33), @"\\.\PhysicalDrive99", ref error));
            Assert.Contains("SM2320", error);
            error = "";
            Assert.False(new ATAapi().SCSI_SetDiskLock(0, null, @"\\.\PhysicalDrive99", ref error));
            Assert.NotEqual("", error);
        }
    }
}
