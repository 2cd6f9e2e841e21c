/*
 * Builds a SQL Server connection to the Insurance database using Windows authentication, reading
 * the server name from servername.txt next to the running assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Data.SqlClient;

namespace AutoUpdater
{
    class DBConnect
    {
        static String DB_Name;
        static String source;
        static SqlConnection NewCon;

        static String conStr;
        public static object ConfigurationManager { get; private set; }

        public DBConnect()
        {
        }

        public static SqlConnection getConnection()
        {
            int i = 0;
            source =  ".\\sqlexpress";
            // ReadAllLines throws if servername.txt is missing; an empty file leaves the local SQL
            // Express default in place.
            string[] lines = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "servername.txt"));//path of servername.txt file
            foreach (string line in lines)
            {
                i = i + 1;
                // Only the first line is used as the server name; later lines are ignored.
                if (i == 1)
                {
                    source = line;
                }
            }
            DB_Name = "Insurance";
            conStr = "Data Source=" + source + "; Initial Catalog=" + DB_Name + ";Integrated Security=SSPI;";//string for database
            // The connection is returned unopened, so the caller must open and dispose it.
            NewCon = new SqlConnection(conStr);
            return NewCon;
        }
    }
}
