/*
 * Runs RestApi and myPublicClass calls against the in-process ServiceStub, checking both the
 * values returned and the rows the stub recorded. ServiceFixture, which xUnit builds once for the
 * class, starts the stub on a free port, routes default-proxied WebRequests through it and accepts
 * only the stub's certificate. The stub's tables are static and shared by every test, so each test
 * finds its rows by values unique to it.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using AutoUpdater;
using Newtonsoft.Json.Linq;
using ServiceStub;
using Xunit;

namespace AutoUpdater.Tests
{
    public class ServiceFixture
    {
        public ServiceFixture()
        {
            int port = Program.FreePort();
            Program.Start(port);
            // The stub's front port answers only CONNECT requests, so only HTTPS calls tunnelled
            // through this proxy reach it; a plain HTTP request gets 403.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            // The stub's certificate is self-signed, so without this check every TLS handshake
            // would fail; matching the hash accepts that one certificate only.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate.GetCertHashString() == Program.Certificate.GetCertHashString();
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        RestApi api = new RestApi();

        [Fact]
        public void AddSingleNotify_RegistersPushesAndRecordsRefID()
        {
            String res = new myPublicClass().AddSingleNotify(102, "title", "job one text");
            Assert.Equal("ثبت : موفق|ارسال : موفق |به روز رسانی : موفق ", res);
            // Packages keeps rows from earlier calls, so the newest row for receiver 102 is the
            // one this call added.
            JToken package = Program.Packages.Last(p => (int)p["ReceiverID"] == 102);
            JToken push = Program.Pushes.Single(p => (String)p["MessageText"] == "job one text");
            Assert.Equal("player-102", (String)push["PlayerID"]);
            Assert.Equal((String)push["RefID"], (String)package["RefID"]);
        }

        [Fact]
        public void AddSingleNotify_FailsWithoutPlayerOrTitle()
        {
            // 103 has no entry in the stub's player map, so it answers PackageID 0; 101 has a
            // player, but the stub refuses the empty title.
            Assert.Equal("ثبت : ناموفق", new myPublicClass().AddSingleNotify(103, "title", "text"));
            Assert.Equal("ثبت : ناموفق", new myPublicClass().AddSingleNotify(101, "", "text"));
        }

        [Fact]
        public void Json2DataTable_TakesFirstArrayScalarColumns()
        {
            DataTable dt = new myPublicClass().Json2DataTable("{\"Value\": [{\"A\": 1, \"B\": \"x\", \"C\": {\"D\": 2}}, {\"A\": 3, \"B\": \"y\", \"C\": {\"D\": 4}}], \"Other\": [{\"E\": 5}]}");
            // Only A and B become columns: C holds an object, and the Other array after Value is
            // not read.
            Assert.Equal(new[] { "A", "B" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal("y", dt.Rows[1]["B"]);
        }

        [Fact]
        public void GetTicket_RefusesEmptyUser()
        {
            Assert.False(String.IsNullOrEmpty((String)api.GetTicket("user", "pwd")["Value"]));
            Assert.False((bool)api.GetTicket("", "pwd")["Successful"]);
        }

        [Fact]
        public void AddPreFactor_ReturnsNewCode()
        {
            String code = (String)api.AddPreFactor(101, 2500.5, "pre-factor")["Value"];
            JToken row = Program.PreFactors.Single(p => (String)p["PreFactorCode"] == code);
            Assert.Equal(101, (int)row["CustomerID"]);
            Assert.Equal(2500.5, (double)row["Amount"]);
        }

        [Fact]
        public void UpdatePrefactorCode_ShowsInUpgradeHistory()
        {
            Assert.Equal(1, (int)api.UpdatePrefactorCode4UpgradeSenar(2, "PF-9")["Value"]);
            // Expects the seeded upgrades that match these two arguments to be exactly 1 and 2, in
            // that order, with 2 being the one just updated.
            JArray rows = (JArray)api.GetUpgrade_History_Senar(5001, 7)["Value"];
            Assert.Equal(new[] { 1, 2 }, rows.Select(r => (int)r["UpgradID"]));
            Assert.Equal("PF-9", (String)rows[1]["PreFactorCode"]);
        }

        [Fact]
        public void CheckLicenseKey_IsRefused()
        {
            Assert.False((bool)api.CheckLicenseKey_Saav("1", "app", "key")["Successful"]);
        }

        [Fact]
        public void AddMsg2Srv_StoresMessage()
        {
            String id = (String)api.AddMsg2Srv_Saav("{\"a\": 1}", "session-7")["Value"];
            JToken row = Program.Messages.Single(m => (String)m["MsgID"] == id);
            Assert.Equal("session-7", (String)row["SessionID"]);
        }
    }
}
