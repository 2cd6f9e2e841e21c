/*
 * Checks that DBConnect.getConnection takes its data source from the first line of servername.txt
 * beside the RestApi assembly, with the database fixed as Insurance.
 */
using System;
using System.IO;
using AutoUpdater;
using Xunit;

namespace AutoUpdater.Tests
{
    public class DBConnectTests
    {
        [Fact]
        public void GetConnection_UsesFirstLineOfServerNameFile()
        {
            String path = Path.Combine(Path.GetDirectoryName(typeof(RestApi).Assembly.Location), "servername.txt");
            String shipped = File.ReadAllText(path);
            try
            {
                File.WriteAllLines(path, new[] { "db-host\\inst", "other-host" });
                var con = DBConnect.getConnection();
                Assert.Equal("db-host\\inst", con.DataSource);
                Assert.Equal("Insurance", con.Database);
            }
            finally
            {
                // The shipped file is restored in finally, so a failed assertion does not leave
                // the two-line test file behind for later runs.
                File.WriteAllText(path, shipped);
            }
        }
    }
}
