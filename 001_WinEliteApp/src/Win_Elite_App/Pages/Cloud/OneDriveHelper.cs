/*
 * Signs a user in to Microsoft Graph with MSAL and hands out a Graph client whose requests carry a
 * bearer token. GetAuthenticatedClient builds one shared client lazily, and each request it sends
 * calls GetTokenForUserAsync. That method reuses global_var.authResult while it has more than five
 * minutes left; otherwise it attaches the file-backed token cache and tries a silent refresh
 * before an interactive sign-in. CheckLogIn reads the same cache to report a signed-in account.
 * SignOut removes the accounts, deletes the cache folder and clears the shared client and token.
 */
using FirstFloor.ModernUI.Presentation;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Win_Elite_App.Pages.Cloud
{
    public class AuthenticationHelper
    {
        static string clientId = "00000000-0000-0000-0000-000000000000";

        public static string[] Scopes = { "User.Read.All", "Files.Read.All" };

        public static IPublicClientApplication IdentityClientApp = PublicClientApplicationBuilder.Create(clientId)
                                               .Build();

        /// <summary>
        /// The token cache's folder, beside the program, where sign-out removes it.
        /// </summary>
        static string cacheDirectory = AppDomain.CurrentDomain.BaseDirectory + "MSAL_CACHE";

        public static string TokenForUser = null;
        public static DateTimeOffset Expiration;


        static GraphServiceClient graphClient = null;


        public static GraphServiceClient GetAuthenticatedClient()
        {
            // The client is built once and kept; SignOut sets it back to null, so the next call
            // builds a fresh one.
            if (graphClient == null)
            {
                // Create Microsoft Graph client.
                try
                {
                    graphClient = new GraphServiceClient(ConfigurationManager.AppSettings["GraphBaseUrl"],
                          new DelegateAuthenticationProvider(
                        async (requestMessage) =>
                        {
                            // The token is fetched on every request, so a refreshed token is used
                            // without rebuilding the client.
                            var token = GetTokenForUserAsync().Result;

                            requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("bearer", token);
                        }));
                    return graphClient;
                }
                catch (Exception )
                {
                }
            }

            return graphClient;
        }

        public static async Task<string> GetTokenForUserAsync()
        {

            // A token is reused only with more than five minutes to run: one expiring at 10:04 is
            // refreshed when checked at 10:00.
            if (global_var.authResult != null && global_var.authResult.ExpiresOn.LocalDateTime > DateTime.Now.AddMinutes(5))
            {
                return global_var.authResult.AccessToken;
            }
            else
            {
                var storageProperties = new StorageCreationPropertiesBuilder("msal_cache.dat", cacheDirectory).Build();

                // This hooks up the cross-platform cache into MSAL
                var cacheHelper = MsalCacheHelper.CreateAsync(storageProperties).Result;
                cacheHelper.RegisterCache(IdentityClientApp.UserTokenCache);

                var accounts = IdentityClientApp.GetAccountsAsync().Result;
                AuthenticationResult authResult = null;
                try
                {
                    // With no cached account, First throws, which sends control to the interactive
                    // sign-in below.
                    authResult = IdentityClientApp.AcquireTokenSilent(Scopes, accounts.First()).ExecuteAsync().Result;

                    global_var.authResult = authResult;
                    TokenForUser = authResult.AccessToken;

                }
                catch (Exception )
                {
                    // Expiration is set only after an interactive sign-in; if the earlier token is
                    // still good, it is returned without prompting.
                    if (TokenForUser == null || Expiration <= DateTimeOffset.UtcNow.AddMinutes(5))
                    {
                        // The interactive call runs on a thread-pool task, and the caller blocks
                        // until the user finishes signing in.
                        authResult = Task.Run(async () => { return await IdentityClientApp.AcquireTokenInteractive(Scopes).ExecuteAsync(); }).Result;

                        global_var.authResult = authResult;
                        TokenForUser = authResult.AccessToken;
                        Expiration = authResult.ExpiresOn;
                        Gtracker.trackEventAsync(Category.CommonAction, WhatEvent.Func_OneDrive_SignedIn, null, null);
                        AppLog.LogCrash(WhatEvent.Func_OneDrive_SignedIn);
                    }
                }
            }

            return TokenForUser;
        }


        /// <summary>
        /// Signs the user out of the service.
        /// </summary>
        public static async Task SignOut()
        {
            var accounts = await IdentityClientApp.GetAccountsAsync();
            // The account list is read again after each removal, so the loop ends once the cache
            // holds no accounts.
            while (accounts.Any())
            {
                await IdentityClientApp.RemoveAsync(accounts.FirstOrDefault());
                accounts = await IdentityClientApp.GetAccountsAsync();
            }
            // The cache folder goes after the accounts, and only when it is there.
            if (Directory.Exists(cacheDirectory))
                Directory.Delete(cacheDirectory, true);

            graphClient = null;
            TokenForUser = null;
        }
        public static GoogleTracker Gtracker = new GoogleTracker("UA-00000000-0");

        public static bool CheckLogIn(ref string userAccount)
        {
            // This hooks up the cross-platform cache into MSAL
            var storageProperties = new StorageCreationPropertiesBuilder("msal_cache.dat", cacheDirectory).Build();
            var cacheHelper = MsalCacheHelper.CreateAsync(storageProperties).Result;
            cacheHelper.RegisterCache(IdentityClientApp.UserTokenCache);

            var accounts = IdentityClientApp.GetAccountsAsync().Result;

            // Exactly one cached account counts as signed in; zero or several set userAccount to
            // "" and return false.
            if (accounts.Count() == 1)
            {
                userAccount = accounts.First().Username;
                return true;
            }
            else
            {
                userAccount = "";
                return false;
            }
        }
    }

    /// <summary>
    /// One row of the OneDrive picker's list.
    /// </summary>
    public class OneDriveFileItem
    {
        public Uri uri_ImgUri { get; set; }
        public string sFileName { get; set; }
        public string sSize { get; set; }
        public string sLastModified { get; set; }
        public DriveItem OFile { get; set; }
    }
}
