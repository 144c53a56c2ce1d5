// Stand-in for the Solvorio application's Solvorio.AccessControl assembly: only what the updater calls.
// DBConfig creates the application's database and the tables that the updater uses (IDGuide and
// VersionInfo, which belong to Solvorio.AccessControl) through System.Data.SqlClient.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;

namespace Solvorio.AccessControl
{
    public class DBConfig
    {
        static DBConfig instance;
        static readonly Dictionary<string, string[]> tables = new Dictionary<string, string[]>
        {
            ["Solvorio.AccessControl"] = new[]
            {
                "IDGuide", "create table IDGuide (ID int identity(1,1) not null primary key, ClassName nvarchar(256))",
                "VersionInfo", "create table VersionInfo (ID int not null primary key, ObjVer int, Name nvarchar(256), Time datetime)"
            }
        };

        string server, database, userId, password;
        readonly List<string> assemblies = new List<string>();

        public static DBConfig Instance()
        {
            return instance ?? (instance = new DBConfig());
        }

        public event CancelEventHandler Progress;
        public int ProgressValue { get; private set; }
        public string Status { get; private set; }

        public void Initialize(string server, string database, string userId, string password)
        {
            this.server = server;
            this.database = database;
            this.userId = userId;
            this.password = password;
        }

        public void RegisterAssembly(string name, string className)
        {
            if (!assemblies.Contains(name))
                assemblies.Add(name);
        }

        public void CreateDBSchema(string dataPath, bool createDatabase)
        {
            report(0, "Creating database " + database + "...");
            if (createDatabase && Convert.ToInt32(execute("master", "select count(*) from sys.databases where name = @name", database)) == 0)
            {
                string sql = string.Format("create database [{0}]", database);
                if (!string.IsNullOrEmpty(dataPath))
                    sql += string.Format(" on primary (name = N'{0}', filename = N'{1}')", database, Path.Combine(dataPath, database + ".mdf"));
                execute("master", sql, null);
            }
            UpdateDBSchema();
        }

        public void UpdateDBSchema()
        {
            for (int n = 0; n < assemblies.Count; n++)
            {
                report(100 * n / assemblies.Count, "Updating " + assemblies[n] + "...");
                string[] assemblyTables;
                if (!tables.TryGetValue(assemblies[n], out assemblyTables))
                    continue;
                for (int t = 0; t < assemblyTables.Length; t += 2)
                    if (Convert.ToInt32(execute(database, "select count(*) from sys.tables where name = @name", assemblyTables[t])) == 0)
                        execute(database, assemblyTables[t + 1], null);
            }
            report(100, "Database " + database + " is up to date");
        }

        void report(int progressValue, string status)
        {
            ProgressValue = progressValue;
            Status = status;
            Progress?.Invoke(this, new CancelEventArgs());
        }

        object execute(string catalog, string sql, string name)
        {
            var builder = new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = catalog, UserID = userId, Password = password ?? "" };
            using (var conn = new SqlConnection(builder.ConnectionString))
            {
                conn.Open();
                var cmd = new SqlCommand(sql, conn);
                if (name != null)
                    cmd.Parameters.AddWithValue("@name", name);
                return cmd.ExecuteScalar();
            }
        }
    }
}
