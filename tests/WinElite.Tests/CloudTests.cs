/*
 * Runs the cloud helpers against a local HttpListener on a random port, which answers a single
 * request with canned JSON and hands back what was asked, so each test can check both the parsed
 * result and the request the code sent. OAuthRequest.TokenEndpoint and IcloudDownloader.Instance
 * are static, so each test sets them again before use. The path tests check which destination
 * names count as legal and how illegal names are rewritten. The last test checks that OneDrive
 * sign-out deletes the token cache folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Win_Elite_App;
using Win_Elite_App.Pages.Cloud;
using Xunit;

namespace WinElite.Tests
{
    public class CloudTests
    {
        /// <summary>
        /// Answers one request on 127.0.0.1 with the JSON given, and hands back what was asked.
        /// </summary>
        private static Task<string> ServeOnce(HttpListener listener, string json)
        {
            // GetContext blocks on a pool thread until one request arrives, so the test reads
            // Result only after the call under test has returned. The returned text is the path
            // and query, then a newline, then the request body, which the iCloud test matches with
            // StartsWith.
            return Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                string asked = context.Request.Url.PathAndQuery + "\n" + new StreamReader(context.Request.InputStream).ReadToEnd();
                byte[] body = Encoding.UTF8.GetBytes(json);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                return asked;
            });
        }

        private static HttpListener Listen(out string url)
        {
            // Random.Next excludes its upper bound, so the port falls between 20000 and 59999.
            int port = new Random().Next(20000, 60000);
            url = "http://127.0.0.1:" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            return listener;
        }

        [Fact]
        public void GoogleSignInExchangesTheCodeForTokens()
        {
            string url;
            using (HttpListener listener = Listen(out url))
            {
                // Because the endpoint is static, setting it sends every later token request to
                // this listener.
                OAuthRequest.TokenEndpoint = url + "token";
                OAuthRequest request = OAuthRequest.BuildLoopbackRequest("scope-a", "scope-b");
                Assert.Contains("state=" + request.State, request.AuthorizationRequestUri);
                Assert.Contains("code_challenge=", request.AuthorizationRequestUri);
                Assert.StartsWith("http://127.0.0.1:", request.RedirectUri);

                Task<string> asked = ServeOnce(listener, "{\"access_token\":\"AT\",\"refresh_token\":\"RT\",\"expires_in\":3600}");
                OAuthToken token = request.ExchangeCodeForAccessToken("CODE");

                Assert.Equal("AT", token.AccessToken);
                Assert.Equal("RT", token.RefreshToken);
                // An expires_in of 3600 seconds puts the expiry about 60 minutes ahead, and the
                // range leaves room for the time the exchange takes.
                Assert.InRange((token.ExpirationDate - DateTime.Now).TotalMinutes, 58, 61);
                // The form body is URL-encoded, so it is decoded first to let the redirect URI,
                // with its ':' and '/', be matched as written.
                string form = WebUtility.UrlDecode(asked.Result);
                Assert.Contains("code=CODE", form);
                Assert.Contains("code_verifier=", form);
                Assert.Contains("redirect_uri=" + request.RedirectUri, form);
            }
        }

        [Fact]
        public void ARefreshKeepsTheRefreshTokenItWasGiven()
        {
            string url;
            using (HttpListener listener = Listen(out url))
            {
                OAuthRequest.TokenEndpoint = url + "token";
                Task<string> asked = ServeOnce(listener, "{\"access_token\":\"AT2\",\"expires_in\":60}");
                // The answer carries no refresh_token, so this checks that "RT" is kept from the
                // token that was passed in.
                OAuthToken token = OAuthRequest.Refresh(new OAuthToken { RefreshToken = "RT" });

                Assert.Equal("AT2", token.AccessToken);
                Assert.Equal("RT", token.RefreshToken);
                // The raw request is searched without decoding, which works because
                // "refresh_token=RT" contains no escaped characters.
                Assert.Contains("refresh_token=RT", asked.Result);
            }
        }

        [Fact]
        public void DestinationsWithNamesWindowsRefusesAreNotLegal()
        {
            Common.Common_Function common = new Common.Common_Function();
            Assert.True(common.bGoogleFolderPathLegal(@"E:\Backup\Photos 2024\a.jpg"));
            Assert.True(common.bOneDriveFolderPathLegal(@"\\server\share\Backup\a.jpg"));
            // Each path holds a character that Windows forbids in a name (':', '?', '|', '/') or a
            // name that ends in a dot, while the two legal paths above show that spaces, digits
            // and UNC shares are accepted.
            foreach (string path in new[] { @"E:\Backup\a:b.txt", @"E:\Backup\what?\a.jpg", @"E:\Backup\dots.\a", @"E:\Backup\x|y", @"E:\Backup\a/b" })
            {
                Assert.False(common.bGoogleFolderPathLegal(path), path);
                Assert.False(common.bOneDriveFolderPathLegal(path), path);
            }
        }

        [Fact]
        public void IllegalNamesAreRewrittenAndTheirFolderIsShown()
        {
            Common.Common_Function common = new Common.Common_Function();
            string dest = @"E:\Backup\a?b\c<1>.txt ";
            string special = "";
            common.ReplaceDestPath(ref dest, ref special);
            // Traced: '?', '<' and '>' each become '_', and so does the trailing space. special
            // receives the rewritten path down to the first name that changed, here the folder
            // "a_b".
            Assert.Equal(@"E:\Backup\a_b\c_1_.txt_", dest);
            Assert.Equal(@"E:\Backup\a_b", special);
            Assert.True(common.bGoogleFolderPathLegal(dest));

            dest = @"E:\Backup\..\..\x";
            common.ReplaceDestPathOneDrive(ref dest, ref special);
            // In the OneDrive variant each ".." folder name becomes "__", so the path cannot climb
            // out of E:\Backup.
            Assert.Equal(@"E:\Backup\__\__\x", dest);
        }

        [Fact]
        public void AnICloudFolderIsListedWithItsFilesAndFolders()
        {
            string url;
            using (HttpListener listener = Listen(out url))
            {
                // The downloader gets the listener's "drivews" address as its base and "123" as
                // dsid, and the resolver passed in returns the id unchanged.
                IcloudDownloader.Initialize(new System.Net.Http.HttpClient(), url + "drivews", "123", (id, zone) => Task.FromResult(id));
                Task<string> asked = ServeOnce(listener, "[{\"drivewsid\":\"FOLDER::z::root\",\"items\":["
                    + "{\"drivewsid\":\"FOLDER::z::d1\",\"docwsid\":\"d1\",\"zone\":\"z\",\"name\":\"Photos\",\"type\":\"FOLDER\"},"
                    + "{\"drivewsid\":\"FILE::z::f1\",\"docwsid\":\"f1\",\"zone\":\"z\",\"name\":\"notes\",\"extension\":\"txt\",\"size\":1234,\"type\":\"FILE\"}]}]");

                List<iCloudFileItem> items = IcloudDownloader.Instance.GetFolderContents("FOLDER::z::root").Result;

                // A file's shown name is its name, a dot, and its extension, so "notes" with "txt"
                // becomes "notes.txt", while a folder with no extension keeps "Photos".
                Assert.Equal(new[] { "Photos", "notes.txt" }, items.ConvertAll(i => i.name));
                Assert.Equal("FOLDER", items[0].type);
                Assert.Equal("FOLDER::z::d1", items[0].drivewsid);
                Assert.Equal(1234, items[1].lsize);
                Assert.Equal("f1", items[1].docwsid);
                Assert.StartsWith("/drivews/retrieveItemDetailsInFolders?dsid=123\n", asked.Result);
                Assert.Contains("\"drivewsid\":\"FOLDER::z::root\"", asked.Result);
            }
        }

        [Fact]
        public void OneDriveSignOutRemovesTheTokenCache()
        {
            // The cache folder next to the test assembly is given a file, so the check shows that
            // SignOut removes a folder that is not empty.
            string cache = AppDomain.CurrentDomain.BaseDirectory + "MSAL_CACHE";
            Directory.CreateDirectory(cache);
            File.WriteAllText(Path.Combine(cache, "msal_cache.dat"), "");
            AuthenticationHelper.SignOut().Wait();
            Assert.False(Directory.Exists(cache));
        }
    }
}
