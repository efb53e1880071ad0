/*
 * Tests for the OTP and e-mail client (OTPFunctions), the drive-record client (DisklockAWS_API)
 * and the DiskLockRules input checks. The web tests point the clients' static URLs at a FakeServer
 * listening on 127.0.0.1. Each test sets the server's Reply and Status, calls a client method, and
 * then uses Single(path) to take the one request recorded since the last check and parse its JSON
 * body. The key and IV are read from OTPFunctions by reflection, so a test can decrypt the fields
 * the client encrypts and encrypt records the way the server would return them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Win_Elite_App.Pages.Disklock;
using Xunit;

namespace WinElite.Tests
{
    /// <summary>The OTP / e-mail server and the drive-record server, each a listener on 127.0.0.1.</summary>
    public class DiskLockWebTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own listener on its own
        /// port, and Dispose closes it.
        /// </summary>
        private readonly FakeServer server = new FakeServer();
        /// <summary>
        /// GetValue(null) reads a static field. The test encrypts and decrypts with the same
        /// private bytes the client uses, so an expected plain value can be compared with a posted
        /// cipher text.
        /// </summary>
        private static readonly byte[] Key = (byte[])typeof(OTPFunctions).GetField("key", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        private static readonly byte[] Iv = (byte[])typeof(OTPFunctions).GetField("iv", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public DiskLockWebTests()
        {
            // These endpoints are static and shared by every test, so each constructor sets them
            // again. ProbeAddress gets host:port only, with no scheme; one test later points it at
            // a closed port.
            OTPFunctions.AWS_URL = server.Url;
            DisklockAWS_API.AWS_URL = server.Url;
            DisklockAWS_API.ProbeAddress = "127.0.0.1:" + server.Port;
        }

        public void Dispose()
        {
            server.Dispose();
        }

        private static string Enc(string text)
        {
            return OTPFunctions.Encrypt(text, Key, Iv);
        }

        private static string Dec(JToken token)
        {
            // The JToken is cast to a string before decrypting, so a missing field gives null
            // rather than a JSON token.
            return OTPFunctions.Decrypt((string)token, Key, Iv);
        }

        [Fact]
        public void OtpMailPostsTheEncryptedCodeAndReadsTheLinkSession()
        {
            // The reply carries both sessionId and pollSecret, and the result is expected to
            // expose them as a link session with HasLink set.
            server.Reply = "{\"message\":\"Mail sent successfully\",\"sessionId\":\"s-1\",\"pollSecret\":\"p-1\"}";

            // Only four arguments are passed, yet the body must hold language "EN", so that value
            // comes from a default.
            MailSendResult result = OTPFunctions.sendOTPMailEx("123456", "a@b.example", "FirstTime", "ESD310C");

            JObject body = server.Single("/sendMailV2");
            Assert.Equal("a@b.example", (string)body["toAddress"]);
            Assert.Equal("FirstTime", (string)body["type"]);
            // The code goes out encrypted, while toAddress, type and modelName go out as plain
            // text.
            Assert.Equal("123456", Dec(body["otp"]));
            Assert.Equal("EN", (string)body["language"]);
            Assert.Equal("ESD310C", (string)body["modelName"]);
            Assert.True(result.Success);
            Assert.True(result.HasLink);
            Assert.Equal("s-1", result.SessionId);
            Assert.Equal("p-1", result.PollSecret);
        }

        [Fact]
        public void OtpMailFailsOnAnErrorOrEmptyReply()
        {
            // A 500 status fails even though its body contains "sent successfully", so the status
            // counts and not only the text. A 200 with an empty body fails as well, in both the
            // result form and the bool form.
            server.Status = 500;
            server.Reply = "sent successfully";
            Assert.False(OTPFunctions.sendOTPMailEx("123456", "a@b.example", "ForgetPW").Success);

            server.Status = 200;
            server.Reply = "";
            Assert.False(OTPFunctions.sendOTPMail("123456", "a@b.example", "ForgetPW"));
        }

        [Fact]
        public void OtpRegisterSendsMailCodeAndPasswordEncrypted()
        {
            server.Reply = "{\"message\":\"Registered successfully\"}";

            Assert.True(OTPFunctions.registerData("SN01", "a@b.example", "654321", "pass word"));

            JObject body = server.Single("/register_v2");
            Assert.Equal("SN01", (string)body["usbsn"]);
            // Only the serial goes out plain; mail, code and password are each encrypted, and a
            // password containing a space passes through unchanged.
            Assert.Equal("a@b.example", Dec(body["mail"]));
            Assert.Equal("654321", Dec(body["otp"]));
            Assert.Equal("pass word", Dec(body["userPassword"]));
        }

        [Fact]
        public void OtpQueryDecryptsTheRecordsInEachFormOfData()
        {
            // The email and password are stored encrypted, as the server holds them, and otpCode
            // is left plain. queryData must decrypt the first two.
            var record = new JObject { ["SN"] = "SN01", ["email"] = Enc("a@b.example"), ["UserPassword"] = Enc("secret1"), ["otpCode"] = "c" };
            // Here "data" is a string holding one serialized object, not an object. The test
            // checks that this form still yields a one-item list.
            server.Reply = new JObject { ["data"] = record.ToString() }.ToString();

            List<JsonData> list = OTPFunctions.queryData("SN01");

            Assert.Equal("SN01", (string)server.Single("/query_v2")["sn"]);
            JsonData data = Assert.Single(list);
            Assert.Equal("a@b.example", data.email);
            Assert.Equal("secret1", data.UserPassword);

            // "data" as an array of two objects gives two records.
            server.Reply = new JObject { ["data"] = new JArray(record, record) }.ToString();
            Assert.Equal(2, OTPFunctions.queryData("SN01").Count);

            // An empty array and an empty body both give null rather than an empty list, so
            // callers must check for null.
            server.Reply = "{\"data\":[]}";
            Assert.Null(OTPFunctions.queryData("SN01"));
            server.Reply = "";
            Assert.Null(OTPFunctions.queryData("SN01"));
        }

        [Fact]
        public void OtpRemoveSendsTheSerialAndTheEncryptedMail()
        {
            server.Reply = "{\"message\":\"Removed successfully\"}";

            // With an e-mail given, it is sent encrypted next to the plain serial. The
            // one-argument overload below fails when the reply is "not found".
            Assert.True(OTPFunctions.removeData("SN01", "a@b.example"));

            JObject body = server.Single("/remove_v2");
            Assert.Equal("SN01", (string)body["usbsn"]);
            Assert.Equal("a@b.example", Dec(body["email"]));

            server.Reply = "{\"message\":\"not found\"}";
            Assert.False(OTPFunctions.removeData("SN01"));
        }

        [Fact]
        public void LinkCheckReadsTheStatus()
        {
            server.Reply = "{\"status\":\"VERIFIED\"}";

            Assert.Equal("VERIFIED", OTPFunctions.checkVerifyStatus("s-1", "p-1"));

            JObject body = server.Single("/checkVerify");
            Assert.Equal("s-1", (string)body["sessionId"]);
            Assert.Equal("p-1", (string)body["pollSecret"]);

            // On a 500 the status is an empty string. A null session gives "INVALID", which sets
            // it apart from a server failure.
            server.Status = 500;
            Assert.Equal("", OTPFunctions.checkVerifyStatus("s-1", "p-1"));
            Assert.Equal("INVALID", OTPFunctions.checkVerifyStatus(null, "p-1"));
        }

        [Fact]
        public void DriveRecordsAreRegisteredQueriedAndRemoved()
        {
            var api = new DisklockAWS_API();
            server.Reply = "{\"result\":\"set successfully\"}";
            // The server's "result" text is returned as is. Unlike the OTP calls, sn, email and
            // password go out unencrypted, and an Authorization header must be present.
            Assert.Equal("set successfully", api.UploadtoDynamoDB("SN01", "a@b.example", "DESpw"));
            JObject body = server.Single("/register");
            Assert.Equal("SN01", (string)body["sn"]);
            Assert.Equal("a@b.example", (string)body["email"]);
            Assert.Equal("DESpw", (string)body["password"]);
            Assert.NotNull(server.LastHeaders["Authorization"]);

            server.Reply = "{\"data\":[{\"sn\":\"SN01\",\"email\":\"a@b.example\",\"password\":\"DESpw\"}]}";
            Dictionary<string, string>[] records = api.QuerySNEMail("SN01", "a@b.example");
            Assert.Equal("a@b.example", (string)server.Single("/query_sn_email")["email"]);
            Assert.Equal("DESpw", Assert.Single(records)["password"]);

            server.Reply = "{\"data\":[]}";
            // An empty data array gives an empty array, not null, which differs from queryData.
            Assert.Empty(api.QuerySN("SN01"));
            Assert.Equal("SN01", (string)server.Single("/query_sn")["sn"]);

            server.Reply = "{\"result\":\"successfully\"}";
            Assert.Equal("successfully", api.RemoveData("SN01", "a@b.example"));
            Assert.Equal("a@b.example", (string)server.Single("/remove")["email"]);
        }

        [Fact]
        public void DriveRecordCallsFailWithoutConnectionOrOnAnErrorReply()
        {
            var api = new DisklockAWS_API();
            server.Status = 500;
            // A 500 from the drive-record server surfaces as a thrown WebException rather than a
            // return value.
            Assert.Throws<WebException>(() => api.QuerySN("SN01"));

            // FreePort returns a port that nothing listens on. After the switch, the upload
            // returns "" and the query throws. Only the earlier 500 request stays in Requests, so
            // neither of these calls reached the server.
            DisklockAWS_API.ProbeAddress = "127.0.0.1:" + FakeServer.FreePort();
            Assert.Equal("", api.UploadtoDynamoDB("SN01", "a@b.example", "DESpw"));
            Assert.ThrowsAny<Exception>(() => api.QuerySN("SN01"));
            Assert.Single(server.Requests);
        }
    }

    public class DiskLockRulesTests
    {
        [Fact]
        public void APasswordHasFourToSixteenCharactersAndNoSpace()
        {
            // The bounds are exact: 3 and 17 characters fail, while 4 and 16 pass.
            Assert.False(DiskLockRules.IsValidPassword("abc"));
            Assert.True(DiskLockRules.IsValidPassword("abcd"));
            Assert.True(DiskLockRules.IsValidPassword(new string('x', 16)));
            Assert.False(DiskLockRules.IsValidPassword(new string('x', 17)));
            Assert.False(DiskLockRules.IsValidPassword("ab cd"));
        }

        [Fact]
        public void ANewPasswordMustMatchItsConfirmation()
        {
            Assert.True(DiskLockRules.IsValidNewPassword("abcd1234", "abcd1234"));
            Assert.False(DiskLockRules.IsValidNewPassword("abcd1234", "abcd1235"));
            // A matching confirmation does not help when the password itself breaks the no-space
            // rule.
            Assert.False(DiskLockRules.IsValidNewPassword("ab d", "ab d"));
        }

        [Fact]
        public void TheEmailCheckTakesOnlyAnAddress()
        {
            // A plus tag and a subdomain are accepted. A domain without a dot, an inner space and
            // a whitespace-only string are each rejected.
            Assert.True(DiskLockRules.IsValidEmail("first.last+tag@mail.example.com"));
            Assert.False(DiskLockRules.IsValidEmail("first.last@example"));
            Assert.False(DiskLockRules.IsValidEmail("first last@mail.example.com"));
            Assert.False(DiskLockRules.IsValidEmail(" "));
        }
    }

    /// <summary>An HTTP listener on 127.0.0.1 that records each request and sends the set reply.</summary>
    internal sealed class FakeServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// The port is fixed before the constructor runs, so Url and the listener prefix both use
        /// it.
        /// </summary>
        public readonly int Port = FreePort();
        /// <summary>
        /// Each entry pairs a request path with its raw body. The list is filled on the listener's
        /// callback thread and read on the test thread, so both sides lock it.
        /// </summary>
        public readonly List<KeyValuePair<string, string>> Requests = new List<KeyValuePair<string, string>>();
        public WebHeaderCollection LastHeaders;
        /// <summary>
        /// Status and Reply are written by the test thread and read by the callback thread when it
        /// answers.
        /// </summary>
        public volatile int Status = 200;
        public volatile string Reply = "";

        public FakeServer()
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            // Only one accept is pending at a time; OnContext queues the next one.
            listener.BeginGetContext(OnContext, null);
        }

        public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused loopback port. The probe is stopped at once, so
            // the port is free for the caller to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>The one request made since the last call: its path must be the one given.</summary>
        public JObject Single(string path)
        {
            lock (Requests)
            {
                // Assert.Single fails on zero requests or on more than one. Clearing the list
                // before checking the path means the next call sees only newer requests. A body
                // that is not JSON makes JObject.Parse throw.
                KeyValuePair<string, string> request = Assert.Single(Requests);
                Requests.Clear();
                Assert.Equal(path, request.Key);
                return JObject.Parse(request.Value);
            }
        }

        private void OnContext(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                // After Close, EndGetContext throws. Returning ends the chain of callbacks. The
                // next accept is queued before the request is handled, so a second request is not
                // refused meanwhile.
                context = listener.EndGetContext(ar);
                listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return;
            }
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            // The request is recorded before the response is written, so by the time the client
            // has its reply, Single can already see the request.
            lock (Requests)
            {
                Requests.Add(new KeyValuePair<string, string>(context.Request.Url.AbsolutePath, body));
                // The request headers are copied into a new collection, which holds only the most
                // recent request's headers.
                LastHeaders = new WebHeaderCollection { context.Request.Headers };
            }
            // Reply and Status are read when the reply is sent, so the latest values the test set
            // apply.
            byte[] reply = Encoding.UTF8.GetBytes(Reply);
            context.Response.StatusCode = Status;
            context.Response.ContentLength64 = reply.Length;
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            // Closing the listener makes the pending accept complete with an exception, which
            // OnContext swallows.
            listener.Close();
        }
    }
}
