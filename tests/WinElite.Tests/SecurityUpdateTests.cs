/*
 * Tests AppUpdate.hasNewVersion against an update server played by an HttpListener. The
 * constructor takes a free loopback port, points the static UpdateServer at it, and starts a
 * background thread that answers every request with the current reply string as JSON. The thread
 * records each request's path and body for the test to check. Dispose restores the saved server
 * address and closes the listener, which ends the serving loop. The installed version is the
 * product version of the assembly that holds AppUpdate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Win_Elite_App;
using Xunit;

namespace WinElite.Tests
{
    /// <summary>
    /// The update check (AppUpdate.hasNewVersion, as About calls it) against an update server
    /// played by a listener on 127.0.0.1.
    /// </summary>
    public class SecurityUpdateTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// UpdateServer is static, so the original value is kept here and restored in Dispose for
        /// later tests.
        /// </summary>
        private readonly string savedServer = AppUpdate.UpdateServer;
        private string reply = "";
        private string lastPath = "";
        private string lastBody = "";

        public SecurityUpdateTests()
        {
            // Binding to port 0 and stopping at once yields a free port for the listener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            AppUpdate.UpdateServer = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(AppUpdate.UpdateServer + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            AppUpdate.UpdateServer = savedServer;
            listener.Close();
        }

        private void Serve()
        {
            try
            {
                while (listener.IsListening)
                {
                    // GetContext blocks until a request arrives, and it throws once Dispose closes
                    // the listener, which the catch below absorbs.
                    HttpListenerContext context = listener.GetContext();
                    // The path and body are stored before the reply is written, so they describe
                    // this request by the time the client has its answer.
                    lastPath = context.Request.Url.AbsolutePath;
                    using (StreamReader reader = new StreamReader(context.Request.InputStream))
                        lastBody = reader.ReadToEnd();
                    byte[] data = Encoding.UTF8.GetBytes(reply);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        private static string VersionReply(string version)
        {
            // The reply's code is the string "200". result.path ends in the package file name, and
            // the version appears both in the path and on its own.
            return "{\"code\":\"200\",\"result\":{\"path\":\"windows/Elite/" + version + "/GarnoVia.zip\",\"version\":\"" + version + "\",\"releasenote\":\"notes\"}}";
        }

        private bool Check(string serverReply, out string newVersion)
        {
            reply = serverReply;
            newVersion = "";
            string releaseNote = "";
            // Both ref strings start empty. The method fills newVersion with either the offered
            // version or "-1".
            return new AppUpdate().hasNewVersion("GarnoVia", ref newVersion, ref releaseNote);
        }

        private static string Installed()
        {
            return FileVersionInfo.GetVersionInfo(typeof(AppUpdate).Assembly.Location).ProductVersion;
        }

        [Fact]
        public void ANewerVersionIsOfferedWithTheFolderItsDownloadIsAskedFrom()
        {
            // The folder is cleared first so the assertion shows this call set it. The folder is
            // the path without its file name, and the offered version gains a "v" prefix. The
            // request goes to /v1/api/get/version with tag windows and category Elite.
            global_var.AWSFileFolder = "";
            string newVersion;
            Assert.True(Check(VersionReply("9.9.9"), out newVersion));
            Assert.Equal("v9.9.9", newVersion);
            Assert.Equal("windows/Elite/9.9.9/", global_var.AWSFileFolder);
            Assert.Equal("/v1/api/get/version", lastPath);
            Assert.Contains("\"tag\":\"windows\"", lastBody);
            Assert.Contains("\"category\":\"Elite\"", lastBody);
        }

        [Fact]
        public void TheInstalledVersionIsNotOffered()
        {
            string newVersion;
            // Returning true with "-1" shows that the result means the check succeeded, not that
            // an update exists. A "v" prefix on the server's version does not change the
            // comparison.
            Assert.True(Check(VersionReply(Installed()), out newVersion));
            Assert.Equal("-1", newVersion);
            Assert.True(Check(VersionReply("v" + Installed()), out newVersion));
            Assert.Equal("-1", newVersion);
        }

        [Fact]
        public void VersionsCompareNumberByNumber()
        {
            Version installed = new Version(Installed());
            string newVersion;
            // Raising the third number by 10 is offered, and so is raising the second number with
            // only two parts given. Major.Minor alone and a lower major with larger later numbers
            // such as .99.99 are not. The numbers are compared as numbers from left to right, not
            // as text.
            Check(VersionReply(installed.Major + "." + installed.Minor + "." + (installed.Build + 10)), out newVersion);
            Assert.NotEqual("-1", newVersion);
            Check(VersionReply(installed.Major + "." + (installed.Minor + 1)), out newVersion);
            Assert.NotEqual("-1", newVersion);
            Check(VersionReply(installed.Major + "." + installed.Minor), out newVersion);
            Assert.Equal("-1", newVersion);
            Check(VersionReply((installed.Major - 1) + ".99.99"), out newVersion);
            Assert.Equal("-1", newVersion);
        }

        [Fact]
        public void MalformedRepliesOfferNothing()
        {
            // These cases are a non-JSON page, a code of "500" with no result, and a version that
            // is not numeric. Each returns false with "-1", and passing bad as the message names
            // the failing case.
            foreach (string bad in new[] { "<html>busy</html>", "{\"code\":\"500\"}", VersionReply("one.two") })
            {
                string newVersion;
                Assert.False(Check(bad, out newVersion), bad);
                Assert.Equal("-1", newVersion);
            }
        }
    }
}
