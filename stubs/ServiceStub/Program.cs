// Stand-in for the remote service handler1.ashx: answers the nine methods that RestApi calls,
// from in-memory state seeded by servicedata.json. It answers only over TLS, as a proxy's CONNECT
// tunnel to service.example, with a self-signed certificate that it makes at start.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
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
        public static X509Certificate2 Certificate;

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]));
            File.WriteAllText("service.pem", Certificate.ExportCertificatePem());
            Console.WriteLine("Stand-in service listening on port " + args[0] + ", its certificate in service.pem");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int port)
        {
            JObject data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "servicedata.json")));
            Players = (JObject)data["Players"];
            Upgrades = (JArray)data["Upgrades"];
            int inner = FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + inner + "/");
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
            using (ECDsa key = ECDsa.Create())
            {
                CertificateRequest request = new CertificateRequest("CN=service.example", key, HashAlgorithmName.SHA256);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("service.example");
                request.CertificateExtensions.Add(names.Build());
                Certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            }
            TcpListener front = new TcpListener(IPAddress.Any, port);
            front.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = front.AcceptTcpClient();
                    Task.Run(() => Tunnel(client, inner));
                }
            }) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static void Tunnel(TcpClient client, int inner)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                String head = "";
                int b;
                while (!head.EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0)
                    head += (char)b;
                if (!head.StartsWith("CONNECT "))
                {
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                    return;
                }
                stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                using (SslStream tls = new SslStream(stream))
                using (TcpClient service = new TcpClient("127.0.0.1", inner))
                {
                    tls.AuthenticateAsServer(Certificate);
                    Task.WaitAny(tls.CopyToAsync(service.GetStream()), service.GetStream().CopyToAsync(tls));
                }
            }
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
