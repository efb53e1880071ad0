/*
 * A client for a drive-record web service. Each of the four public calls serializes its arguments
 * into a small JSON object, posts it to an endpoint under AWS_URL through sendRequest, and turns
 * the JSON reply into a result string or an array of string dictionaries. sendRequest first runs
 * ConnectionExists, which checks for an available network interface and then opens a TCP
 * connection to ProbeAddress. If either check fails, no request is made and the reply is an empty
 * string. Both addresses are read from App.config by static field initializers.
 */
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Win_Elite_App.Pages.Disklock
{

    public class DisklockAWS_API
    {
        /// <summary>
        /// Base address of the drive-record server (App.config DiskLockRecordUrl). Endpoint names
        /// are appended directly, so this must end with a slash.
        /// </summary>
        public static string AWS_URL = ConfigurationManager.AppSettings["DiskLockRecordUrl"];
        /// <summary>
        /// host:port that the connectivity probe connects to (App.config DiskLockProbeAddress).
        /// </summary>
        public static string ProbeAddress = ConfigurationManager.AppSettings["DiskLockProbeAddress"];
        /// <summary>
        /// Posts sn, email and password to the register endpoint and returns the reply's result
        /// member. An empty reply, which sendRequest gives when the connectivity check fails,
        /// returns an empty string instead of being parsed.
        /// </summary>
        public string UploadtoDynamoDB(string sn, string email, string password)
        {
            string text = DisklockAWS_API.AWS_URL + "register";
            string postBody = JsonConvert.SerializeObject(new { sn, email, password });
            string text2 = DisklockAWS_API.sendRequest(text, postBody);
            if (text2 != "")
            {
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(text2)["result"];
            }
            return "";
        }

        public Dictionary<string, string>[] QuerySN(string sn)
        {
            string arg = AWS_URL + "query_sn";
            string postBody = JsonConvert.SerializeObject(new { sn });
            string text = sendRequest(arg, postBody);
            // The reply's data member is turned back into JSON text, then parsed again as an array
            // of string-to-string dictionaries, one per array element.
            return JsonConvert.DeserializeObject<Dictionary<string, string>[]>(JsonConvert.DeserializeObject<JObject>(text).GetValue("data").ToString());
        }

        public Dictionary<string, string>[] QuerySNEMail(string sn, string email)
        {
            string arg = DisklockAWS_API.AWS_URL + "query_sn_email";
            string postBody = JsonConvert.SerializeObject(new { sn, email });
            string text = DisklockAWS_API.sendRequest(arg, postBody);
            return JsonConvert.DeserializeObject<Dictionary<string, string>[]>(JsonConvert.DeserializeObject<JObject>(text).GetValue("data").ToString());
        }

        public string RemoveData(string sn, string email)
        {
            string text = DisklockAWS_API.AWS_URL + "remove";
            string postBody = JsonConvert.SerializeObject(new { sn, email });
            string text2 = DisklockAWS_API.sendRequest(text, postBody);
            if (text2 != "")
            {
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(text2)["result"];
            }
            return "";
        }

        /// <summary>
        /// Sends postBody as UTF-8 in a POST with a fixed Authorization header and returns the
        /// whole response body as text. GetResponse throws WebException for error statuses and
        /// failed connections, and that exception is not caught here.
        /// </summary>
        private static string sendRequest(string url, string postBody)
        {
            if (!ConnectionExists())
            {
                return "";
            }
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.Method = "POST";
            httpWebRequest.Headers.Add("Authorization", "YOUR_API_AUTHORIZATION");
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            byte[] bytes = Encoding.UTF8.GetBytes(postBody);
            using (Stream requestStream = httpWebRequest.GetRequestStream())
            {
                requestStream.Write(bytes, 0, bytes.Length);
            }
            string result;
            using (WebResponse response = httpWebRequest.GetResponse())
            {
                using (StreamReader streamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    result = streamReader.ReadToEnd();
                }
            }
            return result;
        }

        public static bool ConnectionExists()
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }
            try
            {
                // Prefixing a scheme lets Uri split the address into host and port. An address
                // without a port gives Port -1, which TcpClient rejects, so the catch returns
                // false. Refused or timed-out connections end there too.
                Uri probe = new Uri("tcp://" + ProbeAddress);
                System.Net.Sockets.TcpClient tcpClient = new System.Net.Sockets.TcpClient(probe.Host, probe.Port);
                tcpClient.Close();
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
