using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;

namespace Win_Elite_App
{
    public class OAuthToken
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// Local time at which the access token expires.
        /// </summary>
        public DateTime ExpirationDate { get; set; }
    }

    public class OAuthState
    {
        public OAuthToken Token { get; set; }
    }

    /// <summary>
    /// Google sign-in for an installed program: the browser is sent to AuthorizationRequestUri
    /// and Google redirects it to a loopback address (RedirectUri) with the code, which is then
    /// exchanged for tokens (PKCE, RFC 7636/8252). The client id and secret come from App.config.
    /// </summary>
    public class OAuthRequest
    {
        public static string AuthorizationEndpoint = GoogleAuthConsts.OidcAuthorizationUrl;
        public static string TokenEndpoint = GoogleAuthConsts.OidcTokenUrl;

        public string RedirectUri { get; private set; }
        public string State { get; private set; }
        public string AuthorizationRequestUri { get; private set; }
        private string codeVerifier;
        private string[] scopes;

        public static OAuthRequest BuildLoopbackRequest(params string[] scopes)
        {
            OAuthRequest request = new OAuthRequest
            {
                scopes = scopes,
                RedirectUri = "http://127.0.0.1:" + FreePort() + "/",
                State = RandomBase64Url(32),
                codeVerifier = RandomBase64Url(32),
            };
            AuthorizationCodeRequestUrl url = Flow(scopes).CreateAuthorizationCodeRequest(request.RedirectUri);
            // Google returns this value unchanged with the code on the redirect, where it can be
            // matched against State.
            url.State = request.State;
            string challenge;
            using (SHA256 sha = SHA256.Create())
            {
                // S256 challenge: the unpadded base64url SHA-256 of the ASCII verifier. The
                // verifier itself is sent only at the exchange.
                challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(request.codeVerifier)));
            }
            // The built URL already carries a query string (client id, redirect, scope), so the
            // PKCE parameters are joined with "&".
            request.AuthorizationRequestUri = url.Build().AbsoluteUri + "&code_challenge=" + challenge + "&code_challenge_method=S256";
            return request;
        }

        public OAuthToken ExchangeCodeForAccessToken(string code)
        {
            AuthorizationCodeTokenRequest tokenRequest = new AuthorizationCodeTokenRequest
            {
                Code = code,
                RedirectUri = RedirectUri,
                CodeVerifier = codeVerifier,
                Scope = string.Join(" ", scopes),
                ClientId = ConfigurationManager.AppSettings["GoogleClientId"],
                ClientSecret = ConfigurationManager.AppSettings["GoogleClientSecret"],
            };
            // .Result blocks the calling thread until the reply arrives. Failures come out wrapped
            // in an AggregateException.
            TokenResponse response = Flow(scopes).FetchTokenAsync(Environment.UserName, tokenRequest, CancellationToken.None).Result;
            return ToToken(response, null);
        }

        /// <summary>
        /// A new access token for the token's refresh token, which it keeps.
        /// </summary>
        public static OAuthToken Refresh(OAuthToken token)
        {
            // No scopes are passed, because a refresh grant keeps the scopes granted at sign-in.
            TokenResponse response = Flow(null).RefreshTokenAsync(Environment.UserName, token.RefreshToken, CancellationToken.None).Result;
            // A refresh reply normally has no new refresh token, so the old one is passed in to be
            // kept.
            return ToToken(response, token.RefreshToken);
        }

        private static AuthorizationCodeFlow Flow(string[] scopes)
        {
            return new AuthorizationCodeFlow(new AuthorizationCodeFlow.Initializer(AuthorizationEndpoint, TokenEndpoint)
            {
                ClientSecrets = new ClientSecrets
                {
                    ClientId = ConfigurationManager.AppSettings["GoogleClientId"],
                    ClientSecret = ConfigurationManager.AppSettings["GoogleClientSecret"],
                },
                Scopes = scopes,
            });
        }

        private static OAuthToken ToToken(TokenResponse response, string refreshToken)
        {
            return new OAuthToken
            {
                AccessToken = response.AccessToken,
                RefreshToken = response.RefreshToken ?? refreshToken,
                ExpirationDate = response.IssuedUtc.ToLocalTime().AddSeconds(response.ExpiresInSeconds ?? 3600),
            };
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The assigned port is read while the listener still holds it, then the listener is
            // stopped.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string RandomBase64Url(int bytes)
        {
            byte[] data = new byte[bytes];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(data);
            }
            return Base64Url(data);
        }

        private static string Base64Url(byte[] data)
        {
            // base64url per RFC 4648: "+" becomes "-", "/" becomes "_", and padding is dropped.
            // Example: 32 bytes give 44 base64 characters ending in one "=", so 43 remain.
            return Convert.ToBase64String(data).Replace("+", "-").Replace("/", "_").Replace("=", "");
        }
    }
}
