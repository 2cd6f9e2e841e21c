/*
 * Wraps a remote JSON-over-HTTP endpoint as a set of typed calls. Each public method builds an
 * envelope object with the fixed "interface" value "RestAPI", a "method" name equal to its own,
 * and a "parameters" object holding its arguments under the same names. It serializes the envelope
 * and hands the text to Load, which POSTs it to one fixed URL and returns the whole reply decoded
 * as UTF-8. The reply is then parsed with JObject.Parse. No state is kept between calls, and
 * network, HTTP and parse errors reach the caller unhandled.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AutoUpdater
{
    public class RestApi
    {

        /// <summary>
        /// Every request goes to this one endpoint, and the operation is chosen by the "method"
        /// field in the body, not by the URL.
        /// </summary>
        private const string urlString = "https://service.example/api2/handler1.ashx";
        /// <summary>
        /// Chunk size for copying the response body; it bounds each read, not the length of the
        /// reply.
        /// </summary>
        private const int bufferSize = 4096;

        /// <summary>
        /// Sends contents as the body of one POST and returns the full response body as a string.
        /// The order matters: the body must be written and its stream closed before GetResponse is
        /// called.
        /// </summary>
        private String Load(String contents)
        {
            WebRequest req = WebRequest.Create(urlString);
            ((HttpWebRequest)req).AllowWriteStreamBuffering = true;
            req.Method = "POST";
            // 60000 ms, that is one minute.
            req.Timeout = 60000;
            Stream requestStream = req.GetRequestStream();
            try
            {
                // StreamWriter's default encoding is UTF-8 without a byte order mark, matching the
                // UTF-8 decoding of the reply below.
                StreamWriter writer = new StreamWriter(requestStream);
                writer.Write(contents);
                // Flush moves the writer's buffered characters into requestStream; without it,
                // closing only the underlying stream in the finally would drop text still held by
                // the writer.
                writer.Flush();
            }
            finally
            {
                // Runs even if writing throws, so the request stream is released before the
                // exception leaves Load.
                requestStream.Close();
            }
            WebResponse webResponse = req.GetResponse();
            Stream webResponseStream = webResponse.GetResponseStream();
            MemoryStream memoryStream = new MemoryStream();
            try
            {
                byte[] buffer = new byte[bufferSize];
                // Read returns 0 only at end of stream, so the loop copies until the body ends,
                // whatever its length. A read may return fewer bytes than the buffer holds, which
                // is why count is passed to Write; a 10000-byte body read in full chunks arrives
                // as 4096 + 4096 + 1808.
                int count = webResponseStream.Read(buffer, 0, buffer.Length);
                while (count > 0)
                {
                    memoryStream.Write(buffer, 0, count);
                    count = webResponseStream.Read(buffer, 0, buffer.Length);
                }
            }
            finally
            {
                if (webResponseStream != null)
                    webResponseStream.Close();
                if (memoryStream != null)
                    memoryStream.Close();
            }
            // MemoryStream.ToArray still works after Close, so the collected bytes can be taken
            // here after the finally has closed the stream.
            byte[] returnBytes = memoryStream.ToArray();
            // Decoding the whole body at once keeps multi-byte characters intact even when they
            // were split across two reads.
            String returnValue = Encoding.UTF8.GetString(returnBytes, 0, returnBytes.Length);
            return returnValue;
        }

        /// <summary>
        /// Requests "AddPreFactor" and returns the parsed reply; the body looks like
        /// {"interface":"RestAPI","method":"AddPreFactor","parameters":{"CustomerID":5,"Amount":12.5,"PreFactorDsc":"x"}}.
        /// </summary>
        public JObject AddPreFactor(int CustomerID, double Amount, string PreFactorDsc)
        {
            JObject JO = null;
            JObject json = new JObject();
            JObject para = new JObject();
            json["interface"] = "RestAPI";
            json["method"] = "AddPreFactor";
            para["CustomerID"] = JToken.FromObject(CustomerID);
            para["Amount"] = JToken.FromObject(Amount);
            para["PreFactorDsc"] = JToken.FromObject(PreFactorDsc);
            json["parameters"] = para;
            // Serializing a JObject yields compact JSON text with no indentation.
            String request = JsonConvert.SerializeObject(json);
            String response = Load(request);
            // Parse throws a JsonReaderException if the body is not a JSON object, for example an
            // HTML error page.
            JO = JObject.Parse(response);
            return JO;
        }

        /// <summary>
        /// UserID and UserPwd travel as plain JSON string fields inside the POST body.
        /// </summary>
        public JObject GetTicket(string UserID, string UserPwd)
        {
            JObject JO = null;
            JObject json = new JObject();
            JObject para = new JObject();
            json["interface"] = "RestAPI";
            json["method"] = "GetTicket";
            para["UserID"] = JToken.FromObject(UserID);
            para["UserPwd"] = JToken.FromObject(UserPwd);
            json["parameters"] = para;
            String request = JsonConvert.SerializeObject(json);
            String response = Load(request);
            JO = JObject.Parse(response);
            return JO;
        }

        /// <summary>
        /// All eight arguments are passed unchanged; myPublicClass.AddSingleNotify calls this with
        /// empty strings for the four address fields.
        /// </summary>
        public JObject AddSingleNotify(int SenderID, int ReceiverID, string NotifyTitle, string NotifyBody, string NotifyImageAdr, string NotifyDocAdr, string NotifyVoiceAdr, string NotifyVideoAdr)
        {
            JObject JO = null;
            JObject json = new JObject();
            JObject para = new JObject();
            json["interface"] = "RestAPI";
            json["method"] = "AddSingleNotify";
            para["SenderID"] = JToken.FromObject(SenderID);
            para["ReceiverID"] = JToken.FromObject(ReceiverID);
            para["NotifyTitle"] = JToken.FromObject(NotifyTitle);
            para["NotifyBody"] = JToken.FromObject(NotifyBody);
            para["NotifyImageAdr"] = JToken.FromObject(NotifyImageAdr);
            para["NotifyDocAdr"] = JToken.FromObject(NotifyDocAdr);
            para["NotifyVoiceAdr"] = JToken.FromObject(NotifyVoiceAdr);
            para["NotifyVideoAdr"] = JToken.FromObject(NotifyVideoAdr);
            json["parameters"] = para;
            String request = JsonConvert.SerializeObject(json);
            String response = Load(request);
            JO = JObject.Parse(response);
            return JO;
        }

        /// <summary>
        /// PlayerID is serialized as a JSON array of strings, such as ["a","b"], so one call can
        /// address several recipients.
        /// </summary>
        public JObject SendNotifyByPlayerID(string[] PlayerID, string MessageText)
        {
            JObject JO = null;
            JObject json = new JObject();
            JObject para = new JObject();
            json["interface"] = "RestAPI";
            json["method"] = "SendNotifyByPlayerID";
            para["PlayerID"] = JToken.FromObject(PlayerID);
            para["MessageText"] = JToken.FromObject(MessageText);
            json["parameters"] = para;
            String request = JsonConvert.SerializeObject(json);
            String response = Load(request);
            JO = JObject.Parse(response);
            return JO;
        }

        /// <summary>
        /// Stores RefID against PackageID on the server; myPublicClass uses it to record the
        /// reference returned by SendNotifyByPlayerID.
        /// </summary>
        public JObject UpdateNotifyRefID(int PackageID, string RefID)
        {
            JObject JO = null;
            JObject json = new JObject();
            JObject para = new JObject();
            json["interface"] = "RestAPI";
            json["method"] = "UpdateNotifyRefID";
            para["PackageID"] = JToken.FromObject(PackageID);
            para["RefID"] = JToken.FromObject(RefID);
            json["parameters"] = para;
            String request = JsonConvert.SerializeObject(json);
            String response = Load(request);
            JO = JObject.Parse(response);
            return JO;
        }

        public JObject GetUpgrade_History_Senar(int SH_Mosalsal, int AgentID)
        {
            JObject JO = null;
            JObject json = new JObject();
            JObject para = new JObject();
            json["interface"] = "RestAPI";
            json["method"] = "GetUpgrade_History_Senar";
            para["SH_Mosalsal"] = JToken.FromObject(SH_Mosalsal);
            para["AgentID"] = JToken.FromObject(AgentID);
            json["parameters"] = para;
            String request = JsonConvert.SerializeObject(json);
            String response = Load(request);
            JO = JObject.Parse(response);
            return JO;
        }

        public JObject UpdatePrefactorCode4UpgradeSenar(int UpgradID, string PreFactorCode)
        {
            JObject JO = null;
            JObject json = new JObject();
            JObject para = new JObject();
            json["interface"] = "RestAPI";
            json["method"] = "UpdatePrefactorCode4UpgradeSenar";
            para["UpgradID"] = JToken.FromObject(UpgradID);
            para["PreFactorCode"] = JToken.FromObject(PreFactorCode);
            json["parameters"] = para;
            String request = JsonConvert.SerializeObject(json);
            String response = Load(request);
            JO = JObject.Parse(response);
            return JO;
        }

        public JObject CheckLicenseKey_Saav(string AppID, string AppName, string KeyID)
        {
            JObject JO = null;
            JObject json = new JObject();
            JObject para = new JObject();
            json["interface"] = "RestAPI";
            json["method"] = "CheckLicenseKey_Saav";
            para["AppID"] = JToken.FromObject(AppID);
            para["AppName"] = JToken.FromObject(AppName);
            para["KeyID"] = JToken.FromObject(KeyID);
            json["parameters"] = para;
            String request = JsonConvert.SerializeObject(json);
            String response = Load(request);
            JO = JObject.Parse(response);
            return JO;
        }

        /// <summary>
        /// Json_Str is sent as a JSON string value, so any JSON it holds appears as escaped text
        /// inside the envelope, not as a nested object.
        /// </summary>
        public JObject AddMsg2Srv_Saav(string Json_Str, string SessionID)
        {
            JObject JO = null;
            JObject json = new JObject();
            JObject para = new JObject();
            json["interface"] = "RestAPI";
            json["method"] = "AddMsg2Srv_Saav";
            para["Json_Str"] = JToken.FromObject(Json_Str);
            para["SessionID"] = JToken.FromObject(SessionID);
            json["parameters"] = para;
            String request = JsonConvert.SerializeObject(json);
            String response = Load(request);
            JO = JObject.Parse(response);
            return JO;
        }
    }
}
