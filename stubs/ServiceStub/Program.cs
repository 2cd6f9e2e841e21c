// Stand-in for the remote service handler1.ashx: answers the nine methods that RestApi calls,
// from in-memory state seeded by servicedata.json.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStub
{
    public class Program
    {
        public static JObject Players;
        public static JArray Upgrades;
        public static JArray Packages = new JArray();
        public static JArray Pushes = new JArray();
        public static JArray PreFactors = new JArray();
        public static JArray Messages = new JArray();

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]));
            Console.WriteLine("Stand-in service listening on port " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int port)
        {
            JObject data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "servicedata.json")));
            Players = (JObject)data["Players"];
            Upgrades = (JArray)data["Upgrades"];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    String body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    JObject reply;
                    try
                    {
                        JObject json = JObject.Parse(body);
                        reply = Call((String)json["method"], (JObject)json["parameters"]);
                    }
                    catch (Exception e)
                    {
                        reply = Refuse(e.Message);
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        static JObject Call(String method, JObject p)
        {
            switch (method)
            {
                case "AddSingleNotify":
                    if (String.IsNullOrEmpty((String)p["NotifyTitle"]) || String.IsNullOrEmpty((String)p["NotifyBody"]))
                        return Refuse("NotifyTitle and NotifyBody are required");
                    String player = (String)Players[(String)p["ReceiverID"]];
                    if (String.IsNullOrEmpty(player))
                        return Reply(new JArray(new JObject { ["PackageID"] = 0, ["PlayerID"] = "" }));
                    JObject package = new JObject(p.Properties());
                    package["PackageID"] = Packages.Count + 1;
                    package["PlayerID"] = player;
                    package["RefID"] = "";
                    Packages.Add(package);
                    return Reply(new JArray(new JObject { ["PackageID"] = package["PackageID"], ["PlayerID"] = player }));
                case "SendNotifyByPlayerID":
                    String[] players = p["PlayerID"].ToObject<String[]>();
                    if (String.IsNullOrEmpty((String)p["MessageText"]))
                        return Refuse("MessageText is required");
                    if (players.Any(id => !Players.Properties().Any(c => (String)c.Value == id)))
                        return Refuse("unknown player");
                    String refID = Guid.NewGuid().ToString("N");
                    foreach (String id in players)
                        Pushes.Add(new JObject { ["RefID"] = refID, ["PlayerID"] = id, ["MessageText"] = p["MessageText"] });
                    return Reply(refID);
                case "UpdateNotifyRefID":
                    return Reply(Update(Packages, "PackageID", p["PackageID"], "RefID", p["RefID"]));
                case "GetTicket":
                    if (String.IsNullOrEmpty((String)p["UserID"]) || String.IsNullOrEmpty((String)p["UserPwd"]))
                        return Refuse("UserID and UserPwd are required");
                    return Reply(Guid.NewGuid().ToString("N"));
                case "AddPreFactor":
                    return Reply(Store(PreFactors, "PreFactorCode", p));
                case "GetUpgrade_History_Senar":
                    return Reply(new JArray(Upgrades.Where(u => JToken.DeepEquals(u["SH_Mosalsal"], p["SH_Mosalsal"]) && JToken.DeepEquals(u["AgentID"], p["AgentID"]))));
                case "UpdatePrefactorCode4UpgradeSenar":
                    return Reply(Update(Upgrades, "UpgradID", p["UpgradID"], "PreFactorCode", p["PreFactorCode"]));
                case "CheckLicenseKey_Saav":
                    return Refuse("licence key refused");
                case "AddMsg2Srv_Saav":
                    JToken.Parse((String)p["Json_Str"]);
                    return Reply(Store(Messages, "MsgID", p));
                default:
                    return Refuse("unknown method " + method);
            }
        }

        static String Store(JArray table, String key, JObject p)
        {
            JObject row = new JObject(p.Properties());
            row[key] = (table.Count + 1).ToString();
            table.Add(row);
            return (String)row[key];
        }

        static int Update(JArray table, String key, JToken id, String field, JToken value)
        {
            int count = 0;
            foreach (JObject row in table.Where(r => JToken.DeepEquals(r[key], id)))
            {
                row[field] = value;
                count++;
            }
            return count;
        }

        static JObject Reply(JToken value)
        {
            return new JObject { ["Successful"] = true, ["Value"] = value };
        }

        static JObject Refuse(String message)
        {
            return new JObject { ["Successful"] = false, ["Message"] = message };
        }
    }
}
