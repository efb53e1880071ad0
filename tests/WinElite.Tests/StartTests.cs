/*
 * Tests the named-pipe channel by which a second start passes its argument to the running
 * instance. A PipeServer listens on a unique pipe name and raises PipeMessage_GetPlanName with the
 * received text. PipeClient.SendMsg sends text with a timeout and reports whether the send
 * succeeded.
 */
using System;
using System.Threading;
using Win_Elite_App.NamePipe;
using Xunit;

namespace WinElite.Tests
{
    public class StartTests
    {
        [Fact]
        public void ASecondStartsArgumentReachesTheRunningInstancesHandler()
        {
            string pipeName = "test" + Guid.NewGuid().ToString("N");
            string received = null;
            ManualResetEvent arrived = new ManualResetEvent(false);
            PipeServer server = new PipeServer();
            server.PipeMessage_GetPlanName += args => { received = args; arrived.Set(); };
            server.Listen(pipeName);

            Assert.True(new PipeClient().SendMsg(pipeName, "{0A1B2C3D-PLAN}", 10000));

            Assert.True(arrived.WaitOne(10000));
            // The received text may carry NUL characters, so they are stripped before comparing.
            Assert.Equal("{0A1B2C3D-PLAN}", received.Replace("\0", ""));
        }

        [Fact]
        public void SendingWithNoRunningInstanceFails()
        {
            // No server listens on this fresh name, so the send gives up after 200 ms and returns
            // false.
            Assert.False(new PipeClient().SendMsg("none" + Guid.NewGuid().ToString("N"), "<BringToTop>", 200));
        }
    }
}
