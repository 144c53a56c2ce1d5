/*
 * Holds the updater's database settings as static state and runs its SQL Server work against them.
 * Callers may set the properties first; Initialize then fills only the server, database name and
 * password that are still empty from the Database element of app.config, decrypting the password
 * through Decrypt2. Every query goes through executeScalar, which opens a new connection built
 * from the current property values, so a change takes effect on the next call. EnsureAttDBCreated
 * builds a companion database, named with the _Att suffix, for attachments and ID allocation.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Solvorio.Updater
{
    /// <summary>
    /// The application's database: settings from the command line and app.config, and the SQL Server work of the updater.
    /// </summary>
    static class DatabaseInfo
    {
        /// <summary>
        /// Appended to DatabaseName for the attachments database, so "Sales" gives "Sales_Att";
        /// GetConnectionString(true) and EnsureAttDBCreated both rely on it.
        /// </summary>
        const string ATTACHMENTS_SUFFIX = "_Att";
        /// <summary>
        /// Used by createAlgorithm as both passphrase and UTF-8 salt, so Encrypt2 and Decrypt2
        /// derive the same key and IV on every run.
        /// </summary>
        const string CRYPTO_PHRASE = "Solvorio.Updater.DatabaseInfo";

        public static string ServerName { get; set; }
        public static string DatabaseName { get; set; }
        public static string UserId { get; set; }
        public static string Password { get; set; }
        public static string RestoreFilePath { get; set; }
        public static string DataPath { get; set; }
        public static bool ShouldBeRestore { get; set; }
        public static bool ShouldBeCreate { get; set; }
        public static bool Initialized { get; private set; }

        public static void Initialize(string appPath)
        {
            string configPath = Path.Combine(appPath, "app.config");
            if (File.Exists(configPath))
            {
                XmlDocument xml = new XmlDocument();
                xml.Load(configPath);
                // Only a direct child of the root element named Database is read; without it
                // nothing from the file is applied.
                XmlNode databaseNode = xml.DocumentElement.SelectSingleNode("Database");
                if (databaseNode != null)
                {
                    // Values already set win, and the config only fills gaps; UserId is never read
                    // from the file.
                    if (string.IsNullOrEmpty(ServerName))
                        ServerName = databaseNode.Attributes["server"]?.Value;
                    if (string.IsNullOrEmpty(DatabaseName))
                        DatabaseName = databaseNode.Attributes["name"]?.Value;
                    // A password attribute that is not valid base64 makes Decrypt2 throw, so
                    // Initialize fails.
                    if (string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(databaseNode.Attributes["password"]?.Value))
                        Password = Decrypt2(databaseNode.Attributes["password"].Value);
                }
            }

            // User and password may stay empty; DatabaseExist reports false until server and name
            // are both known.
            Initialized = !string.IsNullOrEmpty(ServerName) && !string.IsNullOrEmpty(DatabaseName);
        }

        public static string GetConnectionString(bool attachments)
        {
            return getConnectionString(attachments ? DatabaseName + ATTACHMENTS_SUFFIX : DatabaseName);
        }

        static string getConnectionString(string database)
        {
            // A null Password becomes an empty string; no integrated security is set, so the
            // connection uses SQL Server authentication.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = ServerName,
                InitialCatalog = database,
                UserID = UserId,
                Password = Password ?? ""
            };
            return builder.ConnectionString;
        }

        static object executeScalar(string database, string commandText, params SqlParameter[] parameters)
        {
            using (SqlConnection conn = new SqlConnection(getConnectionString(database)))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = commandText;
                // Zero removes the command time limit, which long statements such as a restore
                // need.
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddRange(parameters);
                return cmd.ExecuteScalar();
            }
        }

        public static bool DatabaseExist()
        {
            return DatabaseExist(DatabaseName);
        }

        public static bool DatabaseExist(string name)
        {
            if (!Initialized)
                return false;

            // Asked of master because the database may not exist yet; count(*) is converted and
            // compared to zero.
            return Convert.ToInt32(executeScalar("master", "select count(*) from sys.databases where name = @name",
                new SqlParameter("@name", name))) > 0;
        }

        public static void CheckSqlServer()
        {
            // Opening a connection is the whole check: an unreachable server or rejected login
            // surfaces as the thrown SqlException.
            using (SqlConnection conn = new SqlConnection(getConnectionString("master")))
                conn.Open();
        }

        public static void RestoreDatabase()
        {
            // Doubling quotes keeps a path like C:\O'Neil.bak a valid N'...' literal
            // (C:\O''Neil.bak); the scalar result is discarded.
            executeScalar("master", string.Format("restore database [{0}] from disk = N'{1}'",
                DatabaseName, RestoreFilePath.Replace("'", "''")));
        }

        public static void EnsureAttDBCreated()
        {
            string attDatabaseName = DatabaseName + ATTACHMENTS_SUFFIX;
            // An existing attachments database is left as it is, without checking its tables.
            if (DatabaseExist(attDatabaseName))
                return;

            executeScalar("master", string.Format("create database [{0}]", attDatabaseName));
            executeScalar(attDatabaseName, @"create table Attachment (ID int not null primary key, ListID int not null,
                Name nvarchar(260), FileExtension nvarchar(50), ContentHash nvarchar(100), Data image)");
            // Attachment.ID has no identity, while IDGuide.ID does; NewObjectID inserts a class
            // name and hands the new identity back as the procedure's return value.
            executeScalar(attDatabaseName, "create table IDGuide (ID int identity(1,1) not null primary key, ClassName nvarchar(256))");
            executeScalar(attDatabaseName, @"create procedure NewObjectID @ClassName nvarchar(256)
as
begin
    insert into IDGuide (ClassName) values (@ClassName)
    return @@IDENTITY
end");
        }

        static SymmetricAlgorithm createAlgorithm()
        {
            var algorithm = Aes.Create();
            // PBKDF2 with 1000 iterations; the first 32 bytes become the AES-256 key and the next
            // 16 the IV, so reordering these reads breaks decryption of stored passwords.
            var key = new Rfc2898DeriveBytes(CRYPTO_PHRASE, Encoding.UTF8.GetBytes(CRYPTO_PHRASE), 1000);
            algorithm.Key = key.GetBytes(32);
            algorithm.IV = key.GetBytes(16);
            return algorithm;
        }

        public static string Encrypt2(string text)
        {
            using (var algorithm = createAlgorithm())
            using (var encryptor = algorithm.CreateEncryptor())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                // The base64 output is the form Decrypt2, and so the config password attribute,
                // expects.
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        public static string Decrypt2(string text)
        {
            using (var algorithm = createAlgorithm())
            using (var decryptor = algorithm.CreateDecryptor())
            {
                byte[] bytes = Convert.FromBase64String(text);
                // A value encrypted with other key material fails padding checks and throws
                // CryptographicException.
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }
    }
}
