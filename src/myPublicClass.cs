/*
 * Drives a three-step notification flow over RestApi. AddSingleNotify records a notification,
 * sendSingleNotify pushes it to the player ID the server returned, and updateNotifyRefID stores
 * the push's reference against the returned package ID. Each step runs only if the previous reply
 * did not contain the text "Successful": false, and each adds its own status text, with later
 * segments starting with "|". The steps share _msgText, _packageID and _playerID, which
 * AddSingleNotify resets first.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;

namespace AutoUpdater
{
   public class myPublicClass
    {
        RestApi api = new RestApi();
        private string _playerID;
        private int _packageID;
        private string _msgText;

        /// <summary>
        /// Takes the first JArray anywhere in the document and keeps only scalar properties of its
        /// object elements, dropping nested objects and arrays so the rows become flat DataTable
        /// columns. {"R":[{"PackageID":7,"PlayerID":"p","X":{}}]} gives one row with columns
        /// PackageID and PlayerID. First() throws if no array exists.
        /// </summary>
        public DataTable Json2DataTable(string json)
        {

            JObject root = JObject.Parse(json);
            JToken arrayItem = root.Descendants().Where(d => d is JArray).First();
            JArray filteredJsonObject = new JArray();
            foreach (JObject item in arrayItem.Children<JObject>())
            {
                JObject tempItem = new JObject();
                foreach (JProperty jProperty in item.Properties())
                {
                    if (jProperty.Value is JValue)
                    {
                        tempItem.Add(jProperty.Name, jProperty.Value);
                    }
                }
                filteredJsonObject.Add(tempItem);
            }
            return JsonConvert.DeserializeObject<DataTable>(filteredJsonObject.ToString());
        }

        public string AddSingleNotify(int customer_id, string msg_title, string msg_txt)
        {
            string res = "";
            _playerID = "";
            _packageID = 0;
            _msgText = msg_txt;

            // Uses a fixed sender ID of 11 and empty strings for all four address fields.
            JObject ret = api.AddSingleNotify(11, customer_id, msg_title, _msgText, "", "", "", "");
            // ToString() on a JObject gives indented text with a space after each colon, which is
            // the form this search text matches.
            if (ret.ToString().IndexOf("\"Successful\": false", 0) > 0)
            {
                res = "ثبت : ناموفق";
            }
            else
            {
                res = "ثبت : موفق";
                // Only row 0 is read, and a PackageID of "0" replaces the whole result with the
                // failure text.
                DataTable dt = Json2DataTable(ret.ToString());
                if (dt.Rows.Count > 0)
                {
                    DataRow dr = dt.Rows[0];
                    if (dr["PackageID"].ToString()!="0")
                    {
                        _packageID = int.Parse(dr["PackageID"].ToString());
                       _playerID = dr["PlayerID"].ToString();
                        
                        res += sendSingleNotify(_playerID);
                    } else
                    {
                        res = "ثبت : ناموفق";
                    }
                }
                

            }



            return res;

        }

        private string sendSingleNotify(string player_id)
        {
            string res = "";
            string[] player_ids = { player_id };
            api = new RestApi();
            JObject ret = api.SendNotifyByPlayerID(player_ids, _msgText);
            if (ret.ToString().IndexOf("\"Successful\": false", 0) > 0)
            {
                res = "|ارسال : ناموفق ";
            }
            else
            {
                res = "|ارسال : موفق ";
                // The push reply's Value, as text, becomes the reference ID stored for _packageID,
                // and the update's status text is appended.
                res += updateNotifyRefID(_packageID, ret["Value"].ToString());

            }





            return res;
        }

        private string updateNotifyRefID(int pack_id, string ref_id)
        {
            string restxt = "";
            JObject ret = api.UpdateNotifyRefID(pack_id, ref_id);
            if (ret.ToString().IndexOf("\"Successful\": false", 0) > 0)
            {
                restxt = "|به روز رسانی : ناموفق ";
            }
            else
            {
                // The update counts as successful only when Value is a positive integer; int.Parse
                // throws if Value is not integer text.
                if (int.Parse(ret["Value"].ToString()) > 0)
                {
                    restxt = "|به روز رسانی : موفق ";
                }
                else
                {
                    restxt = "|به روز رسانی : ناموفق ";
                }
            }
            return restxt;
        }
    


    }
}
