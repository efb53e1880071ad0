/*
 * Talks to a remote OTP and e-mail service: it registers, queries and removes records keyed by a
 * USB serial number, sends OTP mails and polls a verification status. Each public network method
 * first checks ConnectionExists, then posts a JSON body through sendRequest, which turns most
 * transport failures into an empty string. E-mail, password and OTP values are AES-encrypted with
 * one static key and IV before sending, and queried records are decrypted with the same pair, so
 * Encrypt and Decrypt must keep matching settings. The register, remove and mail calls count a
 * reply as success when it contains "successfully" in any letter case. sendOTPMailEx can return a
 * session id and poll secret, which checkVerifyStatus then takes.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Win_Elite_App.Pages.Disklock {
    /// <summary>
    /// One record from the query_v2 reply; queryData decrypts email and UserPassword in place,
    /// while otpCode is left as received.
    /// </summary>
    public class JsonData {
        public string SN { get; set; }
        public string email { get; set; }
        public string UserPassword { get; set; }
        public DateTime createAt { get; set; }
        public string otpCode { get; set; }
    }
    // sendOTPMailEx 回傳結果。
    public class MailSendResult {
        public bool Success;
        public string SessionId;
        public string PollSecret;
        /// <summary>
        /// True only when both SessionId and PollSecret are non-empty, which is exactly what
        /// checkVerifyStatus needs to avoid returning "INVALID".
        /// </summary>
        public bool HasLink { get { return !string.IsNullOrEmpty( SessionId ) && !string.IsNullOrEmpty( PollSecret ); } }
    }
    public class OTPFunctions {
        // Base address of the OTP and e-mail server (App.config DiskLockOTPUrl).
        public static string AWS_URL = ConfigurationManager.AppSettings[ "DiskLockOTPUrl" ];
        /// <summary>
        /// Shared by every Encrypt and Decrypt call here; changing either array makes values
        /// encrypted under the old pair undecryptable.
        /// </summary>
        private static byte[] key = Encoding.UTF8.GetBytes( "REPLACE_ME_KEY16" );
        private static byte[] iv = Encoding.UTF8.GetBytes( "REPLACE_ME_IV_16" );
        /// <summary>
        /// Returns null rather than an empty list for every failure: offline, a null or missing
        /// "data", an empty result, or any parse or decryption exception.
        /// </summary>
        public static List<JsonData> queryData( string sn ) {
            if ( !ConnectionExists() ) {
                return null;
            }
            string Url = $"{AWS_URL}query_v2";
            string requestData = JsonConvert.SerializeObject( new {
                sn
            } );
            try {
                JObject jObj = JsonConvert.DeserializeObject<JObject>( sendRequest( Url, requestData ) );
                JToken dataToken = jObj?.GetValue( "data" );
                if ( dataToken == null || dataToken.Type == JTokenType.Null ) {
                    return null;
                }
                // data can arrive as a JSON-encoded string, a single object, or an array.
                if ( dataToken.Type == JTokenType.String ) {
                    // For example a "data" value of "[{...}]" is parsed into a real array before
                    // the shape checks below.
                    dataToken = JToken.Parse( (string)dataToken );
                }
                if ( dataToken.Type == JTokenType.Object ) {
                    // A single object is wrapped as a one-element array so the same list
                    // conversion handles all three shapes.
                    dataToken = new JArray( dataToken );
                }
                List<JsonData> list = dataToken.ToObject<List<JsonData>>();
                foreach ( var item in list ) {
                    item.email = Decrypt( item.email, key, iv );
                    item.UserPassword = Decrypt( item.UserPassword, key, iv );
                }
                // An empty array gives null, matching the other "nothing found" cases.
                return list.Count > 0 ? list : null;
            } catch {
                return null;
            }
        }
        public static bool removeData( string usbsn, string email = null ) {
            if ( !ConnectionExists() ) {
                return false;
            }
            string Url = $"{AWS_URL}remove_v2";
            // A missing e-mail is sent as JSON null instead of being encrypted, since Encrypt is
            // never given a null or empty value here.
            string requestData = JsonConvert.SerializeObject( new {
                usbsn,
                email = string.IsNullOrEmpty( email ) ? null : Encrypt( email, key, iv )
            } );
            try {
                string result = sendRequest( Url, requestData );
                // An empty reply from sendRequest contains no "successfully", so a transport
                // failure ends as false.
                return result.ToLower().Contains( "successfully" ) ? true : false;
            } catch {
                return false;
            }
        }
        /// <summary>
        /// The serial number goes out in plain text while mail, otp and userPassword are encrypted
        /// first, so the server stores only ciphertext for those three.
        /// </summary>
        public static bool registerData( string usbsn, string mail, string otp, string userPassword ) {
            if ( !ConnectionExists() ) {
                return false;
            }
            mail = Encrypt( mail, key, iv );
            userPassword = Encrypt( userPassword, key, iv );
            otp = Encrypt( otp, key, iv );
            string Url = $"{AWS_URL}register_v2";
            string requestData = JsonConvert.SerializeObject( new {
                usbsn,
                mail,
                otp,
                userPassword
            } );
            try {
                string result = sendRequest( Url, requestData );
                return result.ToLower().Contains( "successfully" ) ? true : false;
            } catch {
                return false;
            }
        }
        /// <summary>
        /// Keeps only the success flag; callers that need the session link use sendOTPMailEx.
        /// </summary>
        public static bool sendOTPMail( string otpCode, string mailAddress, string type, string modelName = "" ) {
            return sendOTPMailEx( otpCode, mailAddress, type, modelName ).Success;
        }
        /// <summary>
        /// Sends postBody as UTF-8 with 10-second timeouts and returns the body text, or "" when
        /// offline or when the response cannot be read.
        /// </summary>
        private static string sendRequest( string url, string postBody ) {
            if ( !ConnectionExists() ) {
                return "";
            }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create( url );
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.Timeout = 10000;
            req.ReadWriteTimeout = 10000;
            var data = Encoding.UTF8.GetBytes( postBody );
            // The request stream is opened outside the try, so a failure while connecting or
            // writing propagates to the caller, and every caller here catches it.
            using ( var stream = req.GetRequestStream() ) {
                stream.Write( data, 0, data.Length );
            }
            string responseString = "";
            try {
                using ( WebResponse response = req.GetResponse() ) {
                    using ( var reader = new StreamReader( response.GetResponseStream(), Encoding.UTF8 ) ) {
                        responseString = reader.ReadToEnd();
                    }
                }
            } catch {
                return "";
            }
            return responseString;
        }
        /// <summary>
        /// Needs at least one interface that is up and not loopback; it says nothing about whether
        /// the server is reachable.
        /// </summary>
        public static bool ConnectionExists() {
            if ( !NetworkInterface.GetIsNetworkAvailable() ) return false;
            foreach ( NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces() ) {
                if ( ni.NetworkInterfaceType != NetworkInterfaceType.Loopback && ni.OperationalStatus == OperationalStatus.Up )
                    return true;
            }
            return false;
        }
        public static string getOTP() {
            byte[] bytes = new byte[4];
            using ( var rng = RandomNumberGenerator.Create() ) {
                rng.GetBytes( bytes );
            }
            // The remainder lies in 0 to 899999, so adding 100000 always gives six digits; for
            // example 1,000,000 % 900000 = 100000, giving "200000".
            int value = (int)( BitConverter.ToUInt32( bytes, 0 ) % 900000 ) + 100000;
            return value.ToString();
        }
        /// <summary>
        /// StreamWriter uses UTF-8 without a byte order mark, and Decrypt's StreamReader reads it
        /// back the same way.
        /// </summary>
        public static string Encrypt( string plainText, byte[] keys, byte[] ivs ) {
            using ( Aes aes = Aes.Create() ) {
                aes.Key = keys;
                aes.IV = ivs;
                // 创建加密器
                ICryptoTransform encryptor = aes.CreateEncryptor( aes.Key, aes.IV );
                // 加密
                using ( MemoryStream ms = new MemoryStream() ) {
                    using ( CryptoStream cs = new CryptoStream( ms, encryptor, CryptoStreamMode.Write ) ) {
                        using ( StreamWriter sw = new StreamWriter( cs ) ) {
                            sw.Write( plainText );
                        }
                    }
                    // ms.ToArray runs only after the CryptoStream is disposed, which writes the
                    // final padded block; reading the array inside the inner using would lose it.
                    return Convert.ToBase64String( ms.ToArray() );
                }
            }
        }
        /// <summary>
        /// Reverses Encrypt: Base64-decodes, then decrypts with the given key and IV; bad Base64, a
        /// null input or wrong padding throws, and queryData turns that into null.
        /// </summary>
        public static string Decrypt( string cipherText, byte[] key, byte[] iv ) {
            using ( Aes aes = Aes.Create() ) {
                aes.Key = key;
                aes.IV = iv;
                //創建解密器
                ICryptoTransform decryptor = aes.CreateDecryptor( aes.Key, aes.IV );
                //解密
                using ( MemoryStream ms = new MemoryStream( Convert.FromBase64String( cipherText ) ) ) {
                    using ( CryptoStream cs = new CryptoStream( ms, decryptor, CryptoStreamMode.Read ) ) {
                        using ( StreamReader sr = new StreamReader( cs ) ) {
                            return sr.ReadToEnd();
                        }
                    }
                }
            }
        }
        public static MailSendResult sendOTPMailEx( string otpCode, string mailAddress, string type, string modelName = "" ) {
            MailSendResult result = new MailSendResult {
                Success = false
            };
            if ( !ConnectionExists() ) return result;
            string language = string.Empty;
            // Maps the app's UI culture to the server's two-letter language code; any culture not
            // listed, including an unset one, falls back to "EN".
            if ( global_var.UserLanguage == "zh-TW" ) {
                language = "TW";
            } else if ( global_var.UserLanguage == "de-DE" ) {
                language = "DE";
            } else if ( global_var.UserLanguage == "fr-FR" ) {
                language = "FR";
            } else if ( global_var.UserLanguage == "it-IT" ) {
                language = "IT";
            } else if ( global_var.UserLanguage == "ja-JP" ) {
                language = "JP";
            } else if ( global_var.UserLanguage == "ko-KR" ) {
                language = "KR";
            } else if ( global_var.UserLanguage == "ru-RU" ) {
                language = "RU";
            } else if ( global_var.UserLanguage == "zh-CN" ) {
                language = "CN";
            } else {
                language = "EN";
            }
            var model = new {
                toAddress = mailAddress,
                type,
                otp = Encrypt( otpCode, key, iv ),
                language,
                modelName
            };
            try {
                string responseStr = sendRequest( $"{AWS_URL}sendMailV2", JsonConvert.SerializeObject( model ) );
                if ( string.IsNullOrEmpty( responseStr ) ) return result;
                // Both an empty reply and one without "successfully" leave Success false and the
                // link fields null.
                if ( !responseStr.ToLower().Contains( "successfully" ) ) return result;
                result.Success = true;
                // Success is set before parsing, so a reply that is not JSON still counts as sent,
                // just without a poll link.
                try {
                    JObject jObj = JObject.Parse( responseStr );
                    result.SessionId = (string)jObj[ "sessionId" ];
                    result.PollSecret = (string)jObj[ "pollSecret" ];
                } catch {
                }
                return result;
            } catch {
                return result;
            }
        }
        /// <summary>
        /// "INVALID" means the caller lacks a session; "" covers offline, empty reply, non-JSON
        /// reply and a missing status field, so callers can keep polling on "".
        /// </summary>
        public static string checkVerifyStatus( string sessionId, string pollSecret ) {
            if ( string.IsNullOrEmpty( sessionId ) || string.IsNullOrEmpty( pollSecret ) ) return "INVALID";
            if ( !ConnectionExists() ) return "";
            string requestData = JsonConvert.SerializeObject( new {
                sessionId,
                pollSecret
            } );
            try {
                string responseStr = sendRequest( $"{AWS_URL}checkVerify", requestData );
                if ( string.IsNullOrEmpty( responseStr ) ) return "";
                JObject jObj = JObject.Parse( responseStr );
                // A JSON null or absent "status" yields "" rather than null.
                return (string)jObj[ "status" ] ?? "";
            } catch {
                return "";
            }
        }
    }
}
