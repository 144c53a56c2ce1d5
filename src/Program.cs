/*
 * Installs or updates an application folder from zip packages taken from a cloud folder, a local
 * folder or attachment rows of a SQL Server database. It can also create, restore or upgrade the
 * database, and then start the application. Main parses the arguments into DatabaseInfo settings
 * and starts a progress dialog on its own UI thread. It then runs fixed steps in order: collect
 * packages, store them as a new database version, read that version back, unzip into a temporary
 * update folder, copy into the target and rewrite app.config. Steps report progress through the
 * shared static dialog, and copies append to a shared log that is written to Updater.log at the
 * end. Helper libraries are loaded by reflection through an AssemblyResolve handler that must be
 * registered before anything else runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.Xml;

namespace Solvorio.Updater
{
    /// <summary>
    /// Static entry class whose members share the dialog, culture and log fields below, so the
    /// steps run one after another on the main thread.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Search pattern used for recursive copies, for uninstall and for finding packages in a
        /// source folder; it is also written into the log header.
        /// </summary>
        const string PATTERN = "*.*";
        /// <summary>
        /// Semicolon-separated file names that xCopy never copies, merged there with any caller
        /// exclusions; isUpdaterFile compares a name against the whole value, so that check only
        /// works while this holds a single name.
        /// </summary>
        const string EXCLUDE_FILES = "updater.exe";
        /// <summary>
        /// Files that xCopy skips when they already exist in the target; the value is also combined
        /// directly into paths as the app.config file name in several places, so it must stay a
        /// single name.
        /// </summary>
        const string NOTOVERWRITE_FILES = "app.config";

        /// <summary>
        /// Progress window created on the UI thread in Main; it stays null until Main's wait handle
        /// is signaled, so no step may run before that.
        /// </summary>
        static dlgUpdate dlgUpdate;
        /// <summary>
        /// Culture from the -culture= argument; when it is null, updateAppConfig leaves the culture
        /// attribute alone and the default backup file name has no culture part.
        /// </summary>
        static string culture;
        public static object BehOther { get; private set; }
        /// <summary>
        /// Shared log of copied, written and failed files plus the final error; Main writes it to
        /// Updater.log only when the run finishes normally and does not return early.
        /// </summary>
        static List<string> logs = new List<string>();

        /// <summary>
        /// Copies files matching one or more ';'-separated patterns from SrcPath to the same
        /// relative place under DstPath. A file is skipped when excluded by name, when it is the
        /// running executable, when overwrite is false and the destination is not older, or when it
        /// is app.config and one already exists in the target. A copy failure is logged and
        /// rethrown, which stops the remaining files.
        /// </summary>
        static void xCopy(string SrcPath, string DstPath, string Pattern, List<string> excludeFiles, bool overwrite = false, bool recursive = false)
        {
            if (!Directory.Exists(DstPath))
                Directory.CreateDirectory(DstPath);

            // A file matching more than one of the patterns is visited once for each pattern.
            var patterns = Pattern.Split(';');
            // Exclusions are compared by file name only, so excluding "a.dll" skips every a.dll in
            // every subfolder; update passes the package paths and the kept db.zip entry names
            // here.
            excludeFiles = (excludeFiles ?? new List<string>()).Union(new List<string>(EXCLUDE_FILES.Split(';'))).ToList();
            List<string> doNotOverwriteFiles = new List<string>(NOTOVERWRITE_FILES.Split(';'));
            foreach (var pattern in patterns)
            {
                var files = Directory.GetFiles(SrcPath, pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                foreach (string file in files)
                {
                    string fileName = Path.GetFileName(file).ToLower();
                    // Both sides are lowercased, so the match ignores case.
                    if (excludeFiles.Any(i => Path.GetFileName(i).ToLower() == fileName))
                        continue;

                    if (fileName.EndsWith(".vshost.exe"))
                        continue;

                    // The current AppDomain's FriendlyName is compared with the file name; when it
                    // contains ".vshost" those seven characters are removed, so
                    // "updater.vshost.exe" is compared as "updater.exe".
                    if (AppDomain.CurrentDomain.FriendlyName == fileName ||
                        (AppDomain.CurrentDomain.FriendlyName.Contains(".vshost") &&
                        AppDomain.CurrentDomain.FriendlyName.Remove(AppDomain.CurrentDomain.FriendlyName.IndexOf(".vshost"), 7) == fileName))
                        continue;

                    string dest = file.Replace(SrcPath, DstPath).Replace(@"\\", @"\");
                    try
                    {
                        // Without overwrite, a file is copied only when the destination is missing
                        // or has an older UTC last write time.
                        if ((!overwrite) && (!newerExists(file, dest)))
                            continue;

                        // The existence check looks at the top level of DstPath, not at the file's
                        // own subfolder.
                        if (doNotOverwriteFiles.Contains(fileName) &&
                            System.IO.File.Exists(Path.Combine(DstPath, fileName)))
                            continue;

                        // Source and destination are logged as a pair, with the destination on a
                        // second line after " └> ".
                        logs.Add(file);
                        // Subfolders are created on demand because a recursive search can return
                        // files in folders that do not exist in the target yet.
                        var di = Directory.GetParent(dest);
                        if (!di.Exists)
                            di.Create();

                        forcedCopy(file, dest);
                        logs.Add(" └> " + dest);
                    } catch (Exception ex)
                    {
                        logs.Add(file);
                        logs.Add(" └> " + dest + " FAILED!");
                        throw ex;
                    }

                    Console.Out.Flush();                  
                }
            }            
        }

        /// <summary>
        /// Clears the read-only attribute of an existing destination so that File.Copy or
        /// FileMode.Create can replace the file.
        /// </summary>
        static void clearAtt(string dst)
        {
            if (System.IO.File.Exists(dst) &&
                    (System.IO.File.GetAttributes(dst) | System.IO.FileAttributes.ReadOnly) != 0)
                    System.IO.File.SetAttributes(dst, System.IO.File.GetAttributes(dst) & ~System.IO.FileAttributes.ReadOnly);
        }
        /// <summary>
        /// Copies with overwrite after clearing read-only; xCopy uses it for every file it copies.
        /// </summary>
        static void forcedCopy(string file, string dst)
        {
            clearAtt(dst);
            System.IO.File.Copy(file, dst, true);
        }
        /// <summary>
        /// Writes a byte array to dst after clearing read-only, truncating any existing file;
        /// getFilesFromDb uses it to turn attachment rows into files. Errors propagate after the
        /// stream has been closed.
        /// </summary>
        static void forcedCopy(byte[] bytes, string dst)
        {
            clearAtt(dst);
            System.IO.FileStream fs = null;
            try
            {
                fs = new System.IO.FileStream(dst, System.IO.FileMode.Create);
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }
        /// <summary>
        /// True when the destination is missing or the source's UTC last write time is later; equal
        /// times give false.
        /// </summary>
        static bool newerExists(string file, string destination)
        {
            return ((System.IO.File.Exists(destination)
                && (System.IO.File.GetLastWriteTimeUtc(file) > System.IO.File.GetLastWriteTimeUtc(destination))
                    || (!System.IO.File.Exists(destination))));
        }

        /// <summary>
        /// Replaces files in dst with every file under src, recursively and with overwrite, except
        /// the excluded names. Nothing happens when src is missing. Application processes are
        /// stopped first so that their files are not locked during the copy.
        /// </summary>
        static void update(string src, List<string> excludeFiles, string dst)
        {
            if (!Directory.Exists(src))
                return;

            killProcesses(dst);

            bool searchSubfolders = true;
            bool overwrite = true;
            dlgUpdate.ReportProgress(0, "Updating files...");
            xCopy(src, dst, PATTERN, excludeFiles, overwrite, searchSubfolders);
            dlgUpdate.ReportProgress(0, "Updating files... Done");
        }

        /// <summary>
        /// Writes bytes to destination and logs the name with a " +&gt; " marker. Unlike
        /// forcedCopy, a failure is logged with its message instead of being thrown, and the
        /// read-only attribute is not cleared.
        /// </summary>
        static void copyFile(string destination, byte[] bytes)
        {
            FileStream fs = null;
            string fileName = Path.GetFileName(destination);
            try
            {
                fs = new FileStream(destination, FileMode.Create);
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush();
                logs.Add(fileName);
                logs.Add(" +> " + destination);
            }
            catch (Exception ex)
            {
                logs.Add(fileName);
                logs.Add(" +> " + destination + " FAILED!");
                logs.Add(ex.Message);
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        /// Rewrites app.config under path with the current DatabaseInfo values and the culture,
        /// creating the Database and Application elements and their attributes when needed. A null
        /// or empty value leaves its existing attribute unchanged. When updateTime is set, it also
        /// reads the newest VersionInfo time into the updated attribute and saves the file a second
        /// time.
        /// </summary>
        static void updateAppConfig(string path, bool updateTime)
        {
            dlgUpdate.ReportProgress(0, "Saving settings...");
            System.Data.SqlClient.SqlConnection conn = null;

            try
            {
                string configPath = NOTOVERWRITE_FILES;
                configPath = Path.Combine(path, configPath);
                XmlDocument xml = new XmlDocument();
                xml.Load(configPath);

                // Only direct children of the root element named Database are considered, and the
                // first one is used.
                var dbNode = xml.DocumentElement.SelectNodes("Database");
                XmlNode databaseNode = dbNode[0];
                // A missing element is inserted as the root's first child; if the root has no
                // children, ChildNodes[0] is null and InsertBefore appends the element instead.
                if (databaseNode == null)
                {
                    databaseNode = xml.CreateNode(XmlNodeType.Element, "Database", "");
                    xml.DocumentElement.InsertBefore(databaseNode, xml.DocumentElement.ChildNodes[0]);
                }
                if (!string.IsNullOrEmpty(DatabaseInfo.ServerName))
                {
                    XmlAttribute serverAtt = databaseNode.Attributes["server"] == null ? xml.CreateAttribute("server") : dbNode[0].Attributes["server"];
                    if (databaseNode.Attributes["server"] == null)
                        databaseNode.Attributes.Append(serverAtt);
                    serverAtt.Value = DatabaseInfo.ServerName;
                }
                if (!string.IsNullOrEmpty(DatabaseInfo.DatabaseName))
                {
                    XmlAttribute nameAtt = databaseNode.Attributes["name"] == null ? xml.CreateAttribute("name") : dbNode[0].Attributes["name"];
                    if (databaseNode.Attributes["name"] == null)
                        databaseNode.Attributes.Append(nameAtt);
                    nameAtt.Value = DatabaseInfo.DatabaseName;
                }
                if (!string.IsNullOrEmpty(DatabaseInfo.Password))
                {
                    XmlAttribute passAtt = databaseNode.Attributes["password"] == null ? xml.CreateAttribute("password") : dbNode[0].Attributes["password"];
                    if (databaseNode.Attributes["password"] == null)
                        databaseNode.Attributes.Append(passAtt);
                    // The password is written through DatabaseInfo.Encrypt2 and not as it was
                    // given.
                    passAtt.Value = DatabaseInfo.Encrypt2(DatabaseInfo.Password);
                }

                var appNode = xml.DocumentElement.SelectNodes("Application");
                XmlNode applicationNode = appNode[0];
                if (applicationNode == null)
                {
                    applicationNode = xml.CreateNode(XmlNodeType.Element, "Application", "");
                    xml.DocumentElement.InsertBefore(applicationNode, xml.DocumentElement.ChildNodes[0]);
                }
                if (culture != null)
                {
                    var att = applicationNode.Attributes["culture"] == null ?
                            xml.CreateAttribute("culture") : appNode[0].Attributes["culture"];
                    if (applicationNode.Attributes["culture"] == null)
                        applicationNode.Attributes.Append(att);
                    att.Value = culture;
                }

                // This first save happens before any database access, so the server, name,
                // password and culture changes persist even if the time query below fails or finds
                // no rows.
                xml.Save(configPath);
                if (updateTime)
                {
                    conn = new System.Data.SqlClient.SqlConnection(DatabaseInfo.GetConnectionString(false));
                    conn.Open();
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = @"select max(time) from versioninfo";
                    var val = cmd.ExecuteScalar();
                    // With no VersionInfo rows, the method returns after the first save and the
                    // updated attribute is left as it was.
                    if (val == null || val == DBNull.Value)
                        return;
                    XmlAttribute timeAtt = applicationNode.Attributes["updated"] == null ? xml.CreateAttribute("updated") : appNode[0].Attributes["updated"];
                    if (applicationNode.Attributes["updated"] == null)
                        applicationNode.Attributes.Append(timeAtt);
                    // Uses the invariant culture and the "yyyy/MM/dd HH:mm:ss" format, so the
                    // stored text does not depend on the machine's regional settings.
                    timeAtt.Value = ((DateTime)val).ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);

                    xml.Save(configPath);
                }
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                    conn.Close();
            }
        }

        static string addFileHashParameters(System.Data.SqlClient.SqlCommand cmd, List<Tuple<string, string>> fileHash)
        {
            List<string> parameterNames = new List<string>();
            for (int n = 0; n < fileHash.Count; n++)
            {
                string parameterName = "@FileHash" + n;
                cmd.Parameters.AddWithValue(parameterName, (Path.GetFileName(fileHash[n].Item1) + fileHash[n].Item2).ToLower());
                parameterNames.Add(parameterName);
            }
            return string.Join(",", parameterNames);
        }

        /// <summary>
        /// Stores a package set as attachment rows of a version. Rows of the last version whose
        /// name and hash are not in existFileHash are deleted. When there are new files, a new
        /// version is created, the unchanged rows are moved to it and each new file is inserted
        /// with its bytes. Throws "Update not found" when both lists are empty, before touching the
        /// database.
        /// </summary>
        static void saveToDb(List<Tuple<string, string>> newFileHash, List<Tuple<string, string>> existFileHash)
        {
            if (newFileHash.Count == 0 && existFileHash.Count == 0)
                throw new Exception("Update not found");

            dlgUpdate.ReportProgress(0, "Saving files...");
            System.Data.SqlClient.SqlConnection conn = null;

            try
            {
                // Read before any new version is created, so lastVer is the version whose
                // attachments are pruned and moved; 0 means there is no version or no database.
                int lastVer = getLastVersionID();

                conn = new System.Data.SqlClient.SqlConnection(DatabaseInfo.GetConnectionString(true));
                conn.Open();

                if (lastVer != 0)
                {
                    var cmd1 = conn.CreateCommand();
                    cmd1.CommandText = string.Format(@"Delete Attachment Where ListID={0}", lastVer);
                    // Without unchanged files the delete has no filter and removes every
                    // attachment of the last version.
                    if (existFileHash.Count > 0)
                        cmd1.CommandText += @" And Lower(Name+FileExtension+ContentHash) 
                        Not In (" + addFileHashParameters(cmd1, existFileHash) + ")";
                    cmd1.ExecuteNonQuery();
                }

                // When nothing new was downloaded, no version is created, the kept rows stay under
                // the old version id and the done message is not reported.
                if (newFileHash.Count == 0)
                    return;

                // Creates the VersionInfo row now; the move and inserts below write to its id.
                var newLastVer = getLastVersionID(true);
                if (existFileHash.Count > 0)
                {
                    var cmd2 = conn.CreateCommand();
                    cmd2.CommandText = string.Format(@"Update Attachment Set ListID={0} Where ListID={1} 
                    And Lower(Name+FileExtension+ContentHash) 
                        In ({2})", newLastVer, lastVer, addFileHashParameters(cmd2, existFileHash));
                    cmd2.ExecuteNonQuery();
                }

                // The NewObjectID procedure's return value is read through the @NewID ReturnValue
                // parameter; the same command is executed again for each file to get a fresh ID.
                var newIDCmd = new System.Data.SqlClient.SqlCommand("NewObjectID", conn);
                newIDCmd.CommandType = System.Data.CommandType.StoredProcedure;
                newIDCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ClassName", "Attachment"));
                newIDCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NewID", System.Data.SqlDbType.Int));
                newIDCmd.Parameters["@NewID"].Direction = System.Data.ParameterDirection.ReturnValue;
                foreach (var fh in newFileHash)
                {
                    var attCmd = conn.CreateCommand();
                    // Long timeout because the whole file is sent as one image parameter.
                    attCmd.CommandTimeout = 1000;
                    attCmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Data", System.Data.SqlDbType.Image)).Value =
                        File.ReadAllBytes(fh.Item1);
                    attCmd.Parameters.AddWithValue("@Name", Path.GetFileNameWithoutExtension(fh.Item1));
                    attCmd.Parameters.AddWithValue("@FileExtension", Path.GetExtension(fh.Item1));
                    // A null hash is stored as database NULL.
                    attCmd.Parameters.AddWithValue("@ContentHash", (object)fh.Item2 ?? DBNull.Value);
                    newIDCmd.ExecuteNonQuery();
                    int id = Convert.ToInt32(newIDCmd.Parameters["@NewID"].Value);
                    attCmd.CommandText = string.Format(@"Insert Into Attachment ( ID, ListID, Name, FileExtension, ContentHash, Data) 
                        Values({0}, {1}, @Name, @FileExtension, @ContentHash, @Data)", id, newLastVer);
                    attCmd.ExecuteNonQuery();
                }

                dlgUpdate.ReportProgress(0, "Saving files... Done");
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                    conn.Close();
            }
        }

        /// <summary>
        /// Returns (name with extension, content hash) pairs for the last version's attachments;
        /// getFilesFromCloud uses them to decide which cloud files need no download. Returns an
        /// empty list when DatabaseInfo is not initialized or the database does not exist. Query
        /// errors propagate to the caller.
        /// </summary>
        static List<Tuple<string, string>> getExistingFileHash()
        {
            List<Tuple<string, string>> filesHash = new List<Tuple<string, string>>();

            if (!DatabaseInfo.Initialized)
                return filesHash;

            System.Data.SqlClient.SqlConnection conn = null;
            System.Data.SqlClient.SqlDataReader dr = null;
            try
            {
                if (!DatabaseInfo.DatabaseExist())
                    return filesHash;

                int lastVer = getLastVersionID();

                conn = new System.Data.SqlClient.SqlConnection(DatabaseInfo.GetConnectionString(true));
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandTimeout = 1000;
                cmd.CommandText = @"select name+fileExtension, contenthash from attachment where listid=" + lastVer;

                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    var fileName = Convert.ToString(dr.GetValue(0));
                    var hash = Convert.ToString(dr.GetValue(1));
                    filesHash.Add(new Tuple<string, string>(fileName, hash));
                }

                if (dr != null && !dr.IsClosed)
                    dr.Close();
            }
            finally
            {
                if (dr != null && !dr.IsClosed)
                    dr.Close();
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                    conn.Close();
            }

            return filesHash;
        }

        /// <summary>
        /// Loads the Dropbox SDK by name, which the AssemblyResolve handler from initialize serves
        /// from an embedded resource, and constructs a DropboxClient with the access token string.
        /// </summary>
        static object connectToDropbox(string appPath)
        {
            Assembly dropBoxAsm = Assembly.Load("Dropbox_Api");

            var dropBoxClsType = dropBoxAsm.GetType("Dropbox.Api.DropboxClient");
            var dropBoxCls = Activator.CreateInstance(dropBoxClsType, new object[] { "DROPBOX_ACCESS_TOKEN_PLACEHOLDER" });

            return dropBoxCls;
        }

        /// <summary>
        /// Downloads the update packages in the remote folder downloadPath into the local folder
        /// filesPath, which is emptied first. newFileHash receives (local path, hash) for each
        /// downloaded file. existFileHash receives (name, hash) for files whose name and hash
        /// already match the database's last version; those are not downloaded. Only zip files and
        /// updater.exe are considered, and every SDK call goes through reflection and blocks until
        /// its task completes.
        /// </summary>
        static void getFilesFromCloud(string appPath, string downloadPath, string filesPath, out List<Tuple<string, string>> newFileHash, out List<Tuple<string, string>> existFileHash)
        {
            dlgUpdate.ReportProgress(0, "Downloading files...");
            if (Directory.Exists(filesPath))
                deleteDirectory(filesPath);
            Directory.CreateDirectory(filesPath);
            Thread.Sleep(200);

            long totalSize = 0, sizeRead = 0;

            dlgUpdate.ReportProgress(0, "Connecting...");
            var dropBoxCls = connectToDropbox(appPath);

            List<object> fileList = new List<object>();

            var filesProp = dropBoxCls.GetType().GetProperty("Files");
            var files = filesProp.GetValue(dropBoxCls);

            object listFolderTask = null;
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Newtonsoft.Json.dll next to the updater is renamed while the folder listing runs, so
            // the runtime cannot find it there and the AssemblyResolve handler supplies the
            // embedded copy; the finally block renames it back.
            string njsFile = Path.Combine(dir, "Newtonsoft.Json.dll");
            string tmpNjsFile = njsFile.Replace("Newtonsoft.Json.dll", "Newtonsoft.Json.tmp.dll");
            try
            {
                if (System.IO.File.Exists(njsFile))
                {
                    try
                    {
                        System.IO.File.Move(njsFile, tmpNjsFile);
                    }
                    catch
                    {
                        // A failed rename is retried once, after the application processes in
                        // appPath have been closed.
                        killProcesses(appPath);
                        System.IO.File.Move(njsFile, tmpNjsFile);
                    }
                }

                // Picks the ListFolderAsync overload with ten parameters, passing the path and a
                // true flag first and null for the remaining arguments.
                listFolderTask = files.GetType().GetMethods().FirstOrDefault(i => i.Name == "ListFolderAsync" && i.GetParameters().Length == 10)
                                .Invoke(files, new object[] { downloadPath, true, false, null, null, null, null, null, null, null });
            }
            finally
            {
                // The name is restored only when no new Newtonsoft.Json.dll has appeared in the
                // meantime.
                if (File.Exists(tmpNjsFile) && !File.Exists(njsFile))
                    System.IO.File.Move(tmpNjsFile, njsFile);
            }

            // Calling GetAwaiter().GetResult() through reflection waits synchronously for the task
            // and rethrows its failure.
            var listFolderAwaiter = listFolderTask.GetType().GetMethod("GetAwaiter").Invoke(listFolderTask, null);
            var listFolder = listFolderAwaiter.GetType().GetMethod("GetResult").Invoke(listFolderAwaiter, null);


            List<Tuple<string, string>> existingFileHash = null;
            try
            {
                // Any failure reading the database leaves existingFileHash null, so every update
                // file is downloaded.
                existingFileHash = getExistingFileHash();
            }
            catch
            {
                // Database is not exists. All files should be downloaded.
            }

            existFileHash = new List<Tuple<string, string>>();
            newFileHash = new List<Tuple<string, string>>();

            var entriesProp = listFolder.GetType().GetProperty("Entries");
            var entries = entriesProp.GetValue(listFolder);

            foreach (var entry in (System.Collections.IEnumerable)entries)
            {
                if (!(bool)entry.GetType().GetProperty("IsFile").GetValue(entry, null))
                    continue;

                var metadata = entry.GetType().GetProperty("AsFile").GetValue(entry, null);
                string fileName = (string)metadata.GetType().GetProperty("PathLower").GetValue(metadata, null);
                if (isUpdateFile(fileName))
                {
                    // When app.config exists and no restore was requested, db.zip is neither
                    // downloaded nor listed as unchanged.
                    if ((!DatabaseInfo.ShouldBeRestore) && System.IO.File.Exists(Path.Combine(appPath, NOTOVERWRITE_FILES)) && Path.GetFileName(fileName).ToLower().Equals("db.zip"))
                        continue;

                    var name = Convert.ToString(metadata.GetType().GetProperty("Name").GetValue(metadata, null));
                    var hash = Convert.ToString(entry.GetType().GetProperty("ContentHash").GetValue(metadata, null));
                    var fileDownloaded = new Tuple<string, string>(name, hash);
                    // A file counts as unchanged only when the database has the same name,
                    // compared without case, and exactly the same hash string.
                    if (existingFileHash == null ? false : existingFileHash.Any(i => string.Compare(i.Item1, fileDownloaded.Item1, true) == 0 && i.Item2 == fileDownloaded.Item2))
                    {
                        existFileHash.Add(fileDownloaded);
                        continue;
                    }

                    // Sizes from the listing are summed as the total for the download percentage.
                    totalSize += Convert.ToInt64(metadata.GetType().GetProperty("Size").GetValue(metadata, null));
                    fileList.Add(metadata);
                }
            }

            try
            {
                foreach (var entry in fileList)
                {
                    string fileName = (string)entry.GetType().GetProperty("PathLower").GetValue(entry, null);

                    files = dropBoxCls.GetType().GetProperty("Files").GetValue(dropBoxCls);
                    var downloadTask = files.GetType().GetMethods().FirstOrDefault(i => i.Name == "DownloadAsync" && i.GetParameters().Length == 2)
                            .Invoke(files, new object[] { fileName, null });

                    var downloadTaskAwaiter = downloadTask.GetType().GetMethod("GetAwaiter").Invoke(downloadTask, null);
                    var download = downloadTaskAwaiter.GetType().GetMethod("GetResult").Invoke(downloadTaskAwaiter, null);

                    var res = download.GetType().GetProperty("Response").GetValue(download, null);
                    var fileSize = Convert.ToInt64(res.GetType().GetProperty("Size").GetValue(res, null));

                    // 100 MB buffer (104,857,600 bytes), replaced by a smaller one once fewer
                    // bytes remain. A 250 MB file is read with requests of 100, 100 and then 50
                    // MB.
                    byte[] buffer = new byte[1024 * 1024 * 100];
                    var readAsStreamTask = download.GetType().GetMethod("GetContentAsStreamAsync").Invoke(download, null);
                    var readAsStreamAwaiter = readAsStreamTask.GetType().GetMethod("GetAwaiter").Invoke(readAsStreamTask, null);
                    using (IDisposable stream = (IDisposable)readAsStreamAwaiter.GetType().GetMethod("GetResult").Invoke(readAsStreamAwaiter, null))
                    {
                        string newFile = Path.Combine(filesPath, Path.GetFileName(fileName));
                        var hash = Convert.ToString(entry.GetType().GetProperty("ContentHash").GetValue(entry, null));
                        using (FileStream fs = new FileStream(newFile, FileMode.Create))
                        {
                            int read = 0;
                            // Loops until the written length reaches the response's Size; a
                            // zero-byte read before then throws and reports how many bytes
                            // arrived.
                            while (fs.Length < fileSize)
                            {
                                if (fileSize - fs.Length < buffer.Length)
                                    buffer = new byte[fileSize - fs.Length];

                                var readTask = stream.GetType().GetMethods().FirstOrDefault(i => i.Name == "ReadAsync" && i.GetParameters().Length == 3)
                                    .Invoke(stream, new object[] { buffer, 0, buffer.Length });

                                var readTaskAwaiter = readTask.GetType().GetMethod("GetAwaiter").Invoke(readTask, null);
                                read = (int)readTaskAwaiter.GetType().GetMethod("GetResult").Invoke(readTaskAwaiter, null);
                                if (read == 0)
                                    throw new Exception("Download of " + fileName + " ended after " + fs.Length + " of " + fileSize + " bytes");
                                fs.Write(buffer, 0, read);

                                sizeRead += read;

                                // The percentage covers all queued files: with 200 MB in total and
                                // 50 MB read so far, 100*50/200 gives 25.
                                var percent = (100 * sizeRead) / totalSize;
                                dlgUpdate.ReportProgress((int)percent, "Downloading files...");
                            }

                            fs.Flush();
                            fs.Close();
                        }

                        // The local path, not the bare name, is stored, so saveToDb can read the
                        // bytes and the update step can unzip the file.
                        newFileHash.Add(new Tuple<string, string>(newFile, hash));

                        stream.GetType().GetMethod("Close").Invoke(stream, null);
                    }

                }

                dlgUpdate.ReportProgress(100, "Downloading files... Done");
            }
            finally
            { }
        }

        /// <summary>
        /// Runs Ionic.Zip's CheckZip on the archive, then extracts every entry into path with the
        /// password. When no restore was requested and the archive is db.zip, it returns that
        /// archive's entry names other than app.config. The caller adds these names to the copy
        /// exclusions, so those entries stay in the temporary folder and are not copied into the
        /// target.
        /// </summary>
        static List<string> unzipFile(string fileName, string path)
        {
            List<string> noOverwriteFiles = new List<string>();
            Assembly dotNetZipAsm = Assembly.Load("Ionic_Zip");
            var zipType = dotNetZipAsm.GetType("Ionic.Zip.ZipFile");
            zipType.GetMethods().FirstOrDefault(i => i.Name == "CheckZip" && i.GetParameters().Length == 1)
                    .Invoke(null, new object[] { fileName });

            Type zipEntryType = dotNetZipAsm.GetType("Ionic.Zip.ZipEntry");
            using (IDisposable zip = (IDisposable)zipType.GetMethods().FirstOrDefault(i => i.Name == "Read" && i.GetParameters().Length == 1 && i.GetParameters()[0].ParameterType.Name == "String")
                    .Invoke(null, new object[] { fileName }))
            {
                // The zip file and its entries are reached only through reflection on the loaded
                // assembly's types.
                foreach (var entry in (System.Collections.IEnumerable)zipType.GetProperty("Entries").GetValue(zip))
                {
                    var entryFileName = Convert.ToString(entry.GetType().GetProperty("FileName").GetValue(entry));
                    if ((!DatabaseInfo.ShouldBeRestore) && (Path.GetFileName(fileName).ToLower() == "db.zip") && entryFileName.ToLower() != NOTOVERWRITE_FILES)
                        noOverwriteFiles.Add(entryFileName);
                    zipEntryType.GetMethods().FirstOrDefault(i => i.Name == "ExtractWithPassword" && i.GetParameters().Length == 3)
                            .Invoke(entry, new object[] { path, 1, "ZIP_PASSWORD_PLACEHOLDER" });
                }
            }

            return noOverwriteFiles;
        }

        /// <summary>
        /// True when the file name, ignoring case, equals EXCLUDE_FILES.
        /// </summary>
        public static bool isUpdaterFile(string fileName)
        {
            return Path.GetFileName(fileName).ToLower().Equals(EXCLUDE_FILES.ToLower());
        }

        /// <summary>
        /// An update package is any .zip file or the updater executable: "Pack.ZIP" and
        /// "Updater.exe" qualify, "readme.txt" does not.
        /// </summary>
        public static bool isUpdateFile(string fileName)
        {
            return Path.GetExtension(fileName).ToLower().Equals(".zip")
                || isUpdaterFile(fileName);
        }

        /// <summary>
        /// Extracts each .zip in files into dst and collects the names that unzipFile says must not
        /// be copied. Other files are ignored, and an exception from an archive stops the loop and
        /// reaches the caller.
        /// </summary>
        static List<string> unzipFiles(List<string> files, string dst)
        {
            List<string> noOverwriteFiles = new List<string>();

            dlgUpdate.ReportProgress(0, "Preparing files...");
            foreach (var file in files)
            {
                if (Path.GetExtension(file)?.ToLower() != ".zip")
                    continue;
                try
                {
                    noOverwriteFiles.AddRange(unzipFile(file, dst));
                }
                finally
                {
                }
            }

            dlgUpdate.ReportProgress(0, "Preparing files... Done");
            return noOverwriteFiles;
        }

        /// <summary>
        /// Returns the ID of the VersionInfo row with the latest Time, or 0 when there is no row,
        /// no database or any query fails. With createNew it first inserts an IDGuide row and then
        /// a VersionInfo row that uses that identity as its ID and the server's current time. It
        /// then returns the highest VersionInfo ID.
        /// </summary>
        static int getLastVersionID(bool createNew = false)
        {
            if (!DatabaseInfo.DatabaseExist())
                return 0;
            System.Data.SqlClient.SqlConnection conn = null;
            var localCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                conn = new System.Data.SqlClient.SqlConnection(DatabaseInfo.GetConnectionString(false));
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandTimeout = 100;
                if (createNew)
                {
                    // Both inserts run in one batch, so @@IDENTITY still refers to the IDGuide
                    // insert when the VersionInfo row is written.
                    cmd.CommandText = @"INSERT INTO IDGuide (ClassName) VALUES ('Solvorio.AccessControl.VersionInfo')
                        INSERT INTO VersionInfo(ID, ObjVer, Name, Time) Values(@@IDENTITY, 1, null, GETDATE())";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = @"Select Max(ID) From VersionInfo";
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
                cmd.CommandText = @"select max(time) from versioninfo";
                var val = cmd.ExecuteScalar();
                DateTime? time = (val == null || val == DBNull.Value) ? null : (DateTime?)val;
                int verID = 0;
                if (time != null)
                {
                    // If several rows share the latest time, ExecuteScalar returns the id from the
                    // first row it receives.
                    cmd.CommandText = @"select id from versioninfo where [time]=@time";
                    cmd.Parameters.Add("@time", System.Data.SqlDbType.DateTime);
                    cmd.Parameters[0].Value = time;
                    verID = Convert.ToInt32(cmd.ExecuteScalar());
                }
                return verID;
            }
            catch
            {
                return 0;
            }
            finally
            {
                if (conn.State == System.Data.ConnectionState.Open)
                    conn.Close();
                // The thread culture captured on entry is restored, whatever happened during the
                // call.
                System.Threading.Thread.CurrentThread.CurrentCulture = localCulture;
            }
        }

        /// <summary>
        /// Recreates the last version's attachments as files in filesPath, which is emptied first,
        /// and returns their paths. Each file is named by its lowercased name plus extension, so
        /// "App" and ".ZIP" become "app.zip", and two rows that differ only in case write the same
        /// file.
        /// </summary>
        static List<string> getFilesFromDb(string filesPath)
        {
            dlgUpdate.ReportProgress(0, "Preparing files...");

            int lastVer = getLastVersionID();
            System.Data.SqlClient.SqlConnection conn = null;
            System.Data.SqlClient.SqlDataReader dr = null;
            List<string> returnList = new List<string>();
            try
            {
                if (Directory.Exists(filesPath))
                    deleteDirectory(filesPath);
                Directory.CreateDirectory(filesPath);

                conn = new System.Data.SqlClient.SqlConnection(DatabaseInfo.GetConnectionString(true));
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandTimeout = 1000;
                // A lastVer of 0 matches no rows, which leaves an empty folder and an empty list.
                cmd.CommandText = @"select name, fileExtension, data from attachment where listid=" + lastVer;

                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    var fileName = Convert.ToString(dr.GetValue(0));
                    var ext = Convert.ToString(dr.GetValue(1));
                    var newFileName = (fileName + ext).ToLower();
                    var bytes = (byte[])dr.GetValue(2);
                    if (bytes == null)
                        continue;
                    string filepath = Path.Combine(filesPath, newFileName);
                    forcedCopy(bytes, filepath);
                    returnList.Add(filepath);
                }

                if (dr != null && !dr.IsClosed)
                    dr.Close();
            }
            finally
            {
                if (dr != null && !dr.IsClosed)
                    dr.Close();
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                    conn.Close();
            }

            return returnList;
        }

        /// <summary>
        /// Waits up to two seconds for the first "Sib" process running from appPath and kills it if
        /// it is still running; the folder comparison ignores case and a trailing separator. Then
        /// each "DBConfig" process, wherever it runs from, is waited for or killed, and the list is
        /// fetched again until none remain. A one-second pause follows.
        /// </summary>
        static void killProcesses(string appPath)
        {
            dlgUpdate.ReportProgress(0, "Closing Processes...");

            var processes = Process.GetProcessesByName("Sib");
            var proc = processes.FirstOrDefault(p => Path.GetDirectoryName(p.MainModule.FileName).TrimEnd(Path.DirectorySeparatorChar).ToLower() == appPath.TrimEnd(Path.DirectorySeparatorChar).ToLower());
            if (proc != null)
            {
                var exited = proc.WaitForExit(2000);
                if (!exited)
                    proc.Kill();
            }

            var dbaProcesses = Process.GetProcessesByName("DBConfig");
            while (dbaProcesses.Count() > 0)
            {
                var dbaExited = dbaProcesses[0].WaitForExit(2000);
                if (!dbaExited)
                    dbaProcesses[0].Kill();

                dbaProcesses = Process.GetProcessesByName("DBConfig");
            }

            dlgUpdate.ReportProgress(0, "Closing Processes... Done");
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Acts only when the database is missing: it restores from RestoreFilePath when a restore
        /// was requested and the file exists, and otherwise builds the schema when creation was
        /// requested. The attachment database check runs in every case.
        /// </summary>
        static void ensureDBCreated(string appPath)
        {
            if (!DatabaseInfo.DatabaseExist(DatabaseInfo.DatabaseName))
            {
                if (DatabaseInfo.ShouldBeRestore && File.Exists(DatabaseInfo.RestoreFilePath))
                {
                    dlgUpdate.ReportProgress(0, "Restoring Database...");
                    DatabaseInfo.RestoreDatabase();
                    dlgUpdate.ReportProgress(0, "Restoring Database... Done");
                }
                else if (DatabaseInfo.ShouldBeCreate)
                {
                    dlgUpdate.ReportProgress(0, "Creating Database...");
                    createDBSchema(appPath);
                    dlgUpdate.ReportProgress(0, "Creating Database... Done");
                }
            }

            DatabaseInfo.EnsureAttDBCreated();
        }

        /// <summary>
        /// Builds a new schema through the DBConfig type from Solvorio.AccessControl, loaded by
        /// reflection, and forwards its ProgressValue and Status to the dialog on each Progress
        /// event. Order matters: DBConfig is initialized with the connection values, AppConfig gets
        /// the application path before its instance is created, and both assemblies are registered
        /// before CreateDBSchema runs with the data path.
        /// </summary>
        static void createDBSchema(string appPath)
        {
            dlgUpdate.ReportProgress(0, "Creating Database...");

            Assembly accessControlAsm = Assembly.Load("Solvorio.AccessControl");
            Type dbConfigType = accessControlAsm?.GetType("Solvorio.AccessControl.DBConfig");
            var dbConfig = dbConfigType.GetMethod("Instance").Invoke(null, null);
            dbConfigType.GetEvent("Progress").AddMethod.Invoke(dbConfig, new object[] { new System.ComponentModel.CancelEventHandler((s, e) =>
            {
                dlgUpdate.ReportProgress((int)dbConfigType.GetProperty("ProgressValue").GetValue(dbConfig), (string)dbConfigType.GetProperty("Status").GetValue(dbConfig));
            })});
            dbConfigType.GetMethod("Initialize").Invoke(dbConfig, new object[] { DatabaseInfo.ServerName, DatabaseInfo.DatabaseName, DatabaseInfo.UserId, DatabaseInfo.Password });

            Assembly commonAsm = Assembly.Load("Solvorio.Common");
            Type appConfigType = commonAsm?.GetType("Solvorio.Common.AppConfig");
            appConfigType.GetProperty("AppPath").SetValue(null, appPath);
            appConfigType.GetMethod("Instance").Invoke(null, new object[] { false });
            dbConfigType.GetMethod("RegisterAssembly").Invoke(dbConfig, new object[] { "Solvorio.Common", null });
            dbConfigType.GetMethod("RegisterAssembly").Invoke(dbConfig, new object[] { "Solvorio.AccessControl", "Solvorio.AccessControl.AccessMg" });

            dbConfigType.GetMethods().FirstOrDefault(i => i.Name == "CreateDBSchema" && i.GetParameters().Length == 2).Invoke(dbConfig, new object[] { DatabaseInfo.DataPath, true });

            dlgUpdate.ReportProgress(0, "Creating Database... Done");
        }

        /// <summary>
        /// Upgrades an existing schema in the same way createDBSchema builds one. The difference is
        /// that it registers every assembly listed in the application's AppConfig, each with its
        /// name and class, before calling UpdateDBSchema.
        /// </summary>
        static void updateSchema(string appPath)
        {
            dlgUpdate.ReportProgress(0, "Updating Database...");

            Assembly accessControlAsm = Assembly.Load("Solvorio.AccessControl");
            Type dbConfigType = accessControlAsm?.GetType("Solvorio.AccessControl.DBConfig");
            var dbConfig = dbConfigType.GetMethod("Instance").Invoke(null, null);
            dbConfigType.GetEvent("Progress").AddMethod.Invoke(dbConfig, new object[] { new System.ComponentModel.CancelEventHandler((s, e) =>
            {
                dlgUpdate.ReportProgress((int)dbConfigType.GetProperty("ProgressValue").GetValue(dbConfig), (string)dbConfigType.GetProperty("Status").GetValue(dbConfig));
            })});
            dbConfigType.GetMethod("Initialize").Invoke(dbConfig, new object[] { DatabaseInfo.ServerName, DatabaseInfo.DatabaseName, DatabaseInfo.UserId, DatabaseInfo.Password });

            Assembly commonAsm = Assembly.Load("Solvorio.Common");
            Type appConfigType = commonAsm?.GetType("Solvorio.Common.AppConfig");
            appConfigType.GetProperty("AppPath").SetValue(null, appPath);
            var appConfig = appConfigType.GetMethod("Instance").Invoke(null, new object[] { false });
            Type assemblyConfigType = commonAsm?.GetType("Solvorio.Common.AssemblyConfig");
            foreach (var assembly in (System.Collections.IEnumerable)appConfigType.GetProperty("Assemblies").GetValue(appConfig))
                dbConfigType.GetMethod("RegisterAssembly").Invoke(dbConfig, new object[] { assemblyConfigType.GetProperty("Name").GetValue(assembly), assemblyConfigType.GetProperty("Class").GetValue(assembly) });

            dbConfigType.GetMethod("UpdateDBSchema").Invoke(dbConfig, null);

            dlgUpdate.ReportProgress(0, "Updating Database... Done");
        }

        /// <summary>
        /// Registers an AssemblyResolve handler that serves assemblies the runtime cannot find.
        /// Newtonsoft.Json, the Dropbox SDK and DotNetZip come from embedded resources, and
        /// anything else from a "&lt;requested name&gt;.dll" file in path. Main calls it before the
        /// dialog thread starts and before any step.
        /// </summary>
        static void initialize(string path)
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                if (e.Name.Contains("Newtonsoft.Json") || e.Name.Contains("Newtonsoft_Json"))
                {
                    var bytes = Properties.Resources.Newtonsoft_Json;
                    return System.Reflection.Assembly.Load(bytes);
                }
                else if (e.Name.Contains("Dropbox_Api"))
                {
                    var bytes = Properties.Resources.Dropbox_Api;
                    return System.Reflection.Assembly.Load(bytes);
                }
                else if (e.Name.Contains("Ionic_Zip"))
                {
                    var bytes = Properties.Resources.DotNetZip;
                    return System.Reflection.Assembly.Load(bytes);
                }

                // Returning null when no such file exists lets the load fail in the usual way.
                string assemblyPath = Path.Combine(path, e.Name + ".dll");
                if (File.Exists(assemblyPath))
                    return Assembly.LoadFrom(assemblyPath);
                else
                    return null;
            };
        }

        /// <summary>
        /// Throws when the target cannot be written, checking both the AppDomain permission set and
        /// a real temporary file. With appConfig set, it also requires app.config to exist and not
        /// be read-only, and demands write access to the folder itself. At the end it deletes
        /// hb*.cfg files in appPath and ignores any it cannot remove.
        /// </summary>
        static void checkPermission(string appPath, bool appConfig)
        {
            string fileName = Path.Combine(appPath, NOTOVERWRITE_FILES);

            if (appConfig && !System.IO.File.Exists(fileName))
                throw new Exception("Application configuration file is not exists");

            PermissionSet permissionSet = new PermissionSet(PermissionState.None);
            FileIOPermission writePermission = new FileIOPermission(FileIOPermissionAccess.Write, fileName);
            permissionSet.AddPermission(writePermission);
            if (appConfig)
            {
                FileIOPermission pathPermission = new FileIOPermission(FileIOPermissionAccess.Write, appPath);
                permissionSet.AddPermission(pathPermission);
            }

            if (!permissionSet.IsSubsetOf(AppDomain.CurrentDomain.PermissionSet) || !canWrite(appPath))
                throw new Exception("You don't have permission to copy files in application path" + Environment.NewLine + "To solve this problem, restart the application with write access or administrator previlege");

            if (appConfig)
            {
                FileInfo fi = new FileInfo(fileName);
                if (fi.IsReadOnly)
                {
                    throw new Exception("Application configuration file is read only");
                }
            }

            DirectoryInfo di = new DirectoryInfo(appPath);
            if (di.Exists)
            {
                foreach (var fi in di.GetFiles("hb*.cfg"))
                {
                    try
                    {
                        fi.Delete();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Tests write access by creating a randomly named file that is deleted on close. Only an
        /// access-denied error gives false; a missing directory gives true, and other errors
        /// propagate.
        /// </summary>
        static bool canWrite(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    new FileStream(Path.Combine(path, Path.GetRandomFileName()), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose).Close();
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes every subfolder and top-level file of appPath; an item that fails is skipped so
        /// the rest are still removed.
        /// </summary>
        static void uninstallFiles(string appPath)
        {
            dlgUpdate.ReportProgress(0, "Removing Files...");

            string[] dirs = Directory.GetDirectories(appPath, PATTERN);
            foreach (string dir in dirs)
            {
                try
                {
                    deleteDirectory(dir);
                }
                catch { }
            }

            string[] fileNames = Directory.GetFiles(appPath, PATTERN);
            foreach (string file in fileNames)
            {
                try
                {
                    File.Delete(file);
                }
                catch { }
            }

            dlgUpdate.ReportProgress(0, "Removing Files... Done");
        }

        /// <summary>
        /// Deletes a folder tree depth-first. Files are first set to normal attributes so read-only
        /// ones can be removed, and subfolders are removed recursively. The folder itself is
        /// deleted last, without recursion, because it is empty by then. Failures are rethrown
        /// wrapped in a message that names the folder.
        /// </summary>
        public static void deleteDirectory(string target_dir)
        {
            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);

            foreach (string file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    throw new Exception("Cannot Delete File " + target_dir, ex);
                }
            }

            foreach (string dir in dirs)
            {
                deleteDirectory(dir);
            }

            try
            {
                Directory.Delete(target_dir, false);
            }
            catch (Exception ex)
            {
                throw new Exception("Cannot Delete Directory " + target_dir, ex);
            }
        }


        /// <summary>
        /// Arguments: 
        /// [-from-cloud=<project name>]  
        /// [-from-db]: from the local database files
        /// [-target=<target path>=.]
        /// [-db-create: create db schema if not exists]
        /// [-db-update: update db schema also if required]
        /// [-db-server[=<database server name>]=in app.config]
        /// [-db-name[=<database name>]=in app.config]
        /// [-db-password[=<database password>]=in app.config]
        /// [-db-restore]: restore db from main db.zip file
        /// [-db-restore-file=<database backup file name>='<root project name>.bak']
        /// [-db-data=<db data path>]
        /// [-launch=<launch application>]
        /// [-check-sqlserver]
        /// [-u]: uninstall
        /// </summary>
        /// <param name="args">Array of arguments (Described above)</param>
        static void Main(string[] args)
        {
            // Options are found by prefix, so "-culture=fa-IR" sets culture to "fa-IR".
            culture = args.FirstOrDefault(a => a.ToLower().StartsWith("-culture="))?.Replace("-culture=", "");

            bool fromCloud = args.Any(a => a.ToLower().StartsWith("-from-cloud"));
            bool fromFolder = args.Any(a => a.ToLower().StartsWith("-from-folder="));
            string sourceFolder = args.FirstOrDefault(a => a.ToLower().StartsWith("-from-folder="))?.Replace("-from-folder=", "") ?? "";
            string projectName = args.FirstOrDefault(a => a.ToLower().StartsWith("-project="))?.Replace("-project=", "");
            bool fromDb = args.Any(a => a.ToLower() == "-from-db");
            string dbServer = args.FirstOrDefault(a => a.ToLower().StartsWith("-db-server="))?.Replace("-db-server=", "");
            string dbName = args.FirstOrDefault(a => a.ToLower().StartsWith("-db-name="))?.Replace("-db-name=", "");
            string dbPassword = args.FirstOrDefault(a => a.ToLower().StartsWith("-db-password="))?.Replace("-db-password=", "");
            // Because matching is by prefix, "-db-restore-file=..." also turns on restore, and
            // "-from-cloud=<project>" also sets fromCloud.
            bool dbRestore = args.Any(a => a.ToLower().StartsWith("-db-restore"));
            bool dbCreate = args.Any(a => a.ToLower().StartsWith("-db-create"));
            // The default backup name is the project plus an optional culture: project "demo" with
            // culture "fa-IR" gives "demo.fa-IR.bak", and with no culture the lone dot is trimmed,
            // giving "demo.bak".
            string restoreFile = args.FirstOrDefault(a => a.ToLower().StartsWith("-db-restore-file="))?.Replace("-db-restore-file=", "") ?? projectName + ("."+ culture).TrimEnd('.') + ".bak";
            string dataPath = args.FirstOrDefault(a => a.ToLower().StartsWith("-db-data="))?.Replace("-db-data=", "");
            bool dbUpdate = args.Any(a => a.ToLower().StartsWith("-db-update"));
            bool uninstall = args.Any(a => a.ToLower() == "-u" || a.ToLower() == "-uninstall");
            bool checkSqlServer = args.Any(a => a.ToLower().StartsWith("-check-sqlserver"));
            string launchApp = args.FirstOrDefault(a => a.ToLower().StartsWith("-launch="))?.Replace("-launch=", "");
            string appPath = AppDomain.CurrentDomain.BaseDirectory;
            string targetPath = args.FirstOrDefault(a => a.ToLower().StartsWith("-target="))?.Replace("-target=", "") ?? ".";
            // The trailing separator matters because targetPath is later the Uri base for the
            // source folder and the launch path; without it, the last folder would be dropped when
            // those are resolved.
            if (!targetPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                targetPath += Path.DirectorySeparatorChar;
            // A relative target is resolved against the updater's folder through Uri, then
            // unescaped and given platform separators.
            targetPath = Uri.UnescapeDataString(new Uri(new Uri(appPath), targetPath).AbsolutePath).Replace("/", Path.DirectorySeparatorChar.ToString());
            // Temporary folder under the target that receives downloads and extracted files; it is
            // deleted after a successful run.
            string downloadPath = Path.Combine(targetPath, "update" + Path.DirectorySeparatorChar);
            // -force or -recursive, matched exactly and with case, switch to reinstalling from the
            // database and launching Sib.exe. dbUpdate is cleared here, but the next check sets it
            // again if any -db option is present.
            if (args.Contains("-force") || args.Contains("-recursive"))
            {
                fromDb = true;
                dbUpdate = false;
                launchApp = "Sib.exe";
            }
            // Any argument starting with "-db", such as -db-server= or -db-create, also turns on
            // the schema update.
            if (!dbUpdate && args.Any(a => a.ToLower().StartsWith("-db")))
                dbUpdate = true;
            // The project comes from -project= or, when that is absent, from the -from-cloud=
            // value.
            if (projectName == null && args.Any(a => a.ToLower().StartsWith("-from-cloud=")))
                projectName = args.FirstOrDefault(a => a.ToLower().StartsWith("-from-cloud="))?.Replace("-from-cloud=", "");

            DatabaseInfo.ServerName = dbServer;
            DatabaseInfo.DatabaseName = dbName;
            // The user is always "sa"; the password is replaced only when one is given.
            DatabaseInfo.UserId = "sa";
            if (!string.IsNullOrEmpty(dbPassword))
                DatabaseInfo.Password = dbPassword;
            // The backup path is resolved relative to the update folder, so a bare file name
            // points inside it.
            DatabaseInfo.RestoreFilePath = Uri.UnescapeDataString(new Uri(new Uri(downloadPath), restoreFile).AbsolutePath).Replace("/", Path.DirectorySeparatorChar.ToString());
            // The data path is resolved relative to the updater's folder and given a trailing
            // separator.
            string dbDataPath = dataPath == null ? null : Uri.UnescapeDataString(new Uri(new Uri(appPath), dataPath).AbsolutePath).Replace("/", Path.DirectorySeparatorChar.ToString());
            if (dbDataPath != null && !dbDataPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                dbDataPath += Path.DirectorySeparatorChar;
            DatabaseInfo.DataPath = dbDataPath;
            DatabaseInfo.ShouldBeRestore = dbRestore;
            DatabaseInfo.ShouldBeCreate = dbCreate;

            // The settings above are assigned before this check, but nothing else runs without
            // arguments.
            if (args.Length == 0)
            {
                System.Windows.Forms.MessageBox.Show(
@"Usage: Updater.exe [project=<project>] [-from-cloud]|[-from-folder=<source folder>]|[-from-db] [-target=<target path>=.] [-db-create] [-db-update] [-db-server=<server name>=in app.config] [-db-name=<database name>=in app.config] [-db-password=<database password>=in app.config] [-db-restore]|[-db-restore-file=<db bakup file name>=<project>.<culture>.bak] [-db-data=<db data path>] [launch=<launch app>] [-check-sqlserver] [-u]"
                );
                return;
            }
            initialize(targetPath);

            // The dialog is created and shown on a separate STA thread with its own message loop;
            // Main waits on this handle so that dlgUpdate is set before any step uses it.
            ManualResetEvent waitHandle = new ManualResetEvent(false);
            Thread th = new Thread(() =>
            {
                dlgUpdate = new dlgUpdate();

                dlgUpdate.Show();
                dlgUpdate.Update();
                waitHandle.Set();

                System.Windows.Forms.Application.Run(dlgUpdate);
            });
            // Background thread, so the dialog does not keep the process alive after Main returns.
            th.IsBackground = true;
            th.SetApartmentState(ApartmentState.STA);
            th.CurrentCulture = System.Globalization.CultureInfo.CurrentCulture;
            th.Start();

            waitHandle.WaitOne();
            waitHandle.Close();
            try
            {
                // Uninstall and the SQL Server check return from inside the try block, so the log
                // file is not written for them.
                if (uninstall)
                {
                    uninstallFiles(targetPath);
                    return;
                }

                bool dbExists = false;
                // Initialized from the target folder before any database check.
                DatabaseInfo.Initialize(targetPath);
                if (checkSqlServer)
                {
                    dlgUpdate.ReportProgress(0, "Checking SQL Server...");
                    DatabaseInfo.CheckSqlServer();
                    dlgUpdate.ReportProgress(0, "Checking SQL Server... Done");
                    return;
                }
                else
                {
                    // Whether the database exists is captured once here; the branches below use
                    // this value even after a new database has been created.
                    dbExists = DatabaseInfo.DatabaseExist();
                    bool createdSchemaAfterDb = false;

                    dlgUpdate.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                    {
                        dlgUpdate.Text = "Update";
                    }));

                    // Cloud and folder sources need a project name; without one this branch does
                    // nothing.
                    if (fromCloud || fromFolder)
                    {
                        if (projectName != null)
                        {
                            dlgUpdate.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                            {
                                dlgUpdate.Text = "Updating " + projectName;
                                dlgUpdate.Update();
                            }));
                            checkPermission(targetPath, false);
                            // Lowercased remote folder: project "Demo" gives
                            // "/solvorio/update/demo/".
                            string pathUpdateFiles = @"/solvorio/update/" + projectName + "/";
                            pathUpdateFiles = pathUpdateFiles.ToLower();
                            List<Tuple<string, string>> newFileHash;
                            List<Tuple<string, string>> existFileHash;
                            if (fromCloud)
                                getFilesFromCloud(targetPath, pathUpdateFiles, downloadPath, out newFileHash, out existFileHash);
                            else
                            {
                                // The project name is appended to the source folder unless the
                                // folder already ends with it, and the result is resolved relative
                                // to the target.
                                string srcFolder = sourceFolder.EndsWith(projectName) ? sourceFolder : Path.Combine(sourceFolder, projectName);
                                srcFolder = Uri.UnescapeDataString(new Uri(new Uri(targetPath), srcFolder).AbsolutePath).Replace("/", Path.DirectorySeparatorChar.ToString());
                                if (!Directory.Exists(srcFolder))
                                    throw new Exception("Source path not exists: " + srcFolder);

                                // Folder sources have no hashes, so each package gets the same
                                // fixed text and existFileHash is empty; saveToDb then replaces
                                // all attachments of the last version.
                                newFileHash = Directory.GetFiles(srcFolder, PATTERN, SearchOption.AllDirectories).Where(i => isUpdateFile(i)).Select(i => new Tuple<string, string>(i, "no hash - offilne update")).ToList();
                                existFileHash = new List<Tuple<string, string>>();
                            }

                            // New installation: files are copied straight from the downloaded
                            // packages and app.config is written. The database is then created or
                            // restored and its schema brought up to date, and the later schema
                            // step is skipped.
                            if (!dbExists)
                            {
                                List<string> filesPath = newFileHash.Select(i => i.Item1).ToList();
                                // Package paths and the names returned by unzipping become the
                                // copy exclusions, so neither the zip files nor the kept db.zip
                                // entries are copied into the target.
                                filesPath.AddRange(unzipFiles(filesPath, downloadPath));
                                update(downloadPath, filesPath, targetPath);
                                checkPermission(targetPath, true);
                                updateAppConfig(targetPath, false);
                                // Initialized again from the target after app.config has been
                                // rewritten.
                                DatabaseInfo.Initialize(targetPath);
                                ensureDBCreated(targetPath);
                                updateSchema(targetPath);
                                createdSchemaAfterDb = true;
                            }
                            DatabaseInfo.EnsureAttDBCreated();
                            // db.zip is left out of the stored packages; the remaining ones become
                            // the new version.
                            saveToDb(newFileHash.Where(i => !i.Item1.EndsWith("db.zip", StringComparison.InvariantCultureIgnoreCase)).ToList(), existFileHash);
                            updateAppConfig(targetPath, true);
                        }
                    }
                    // With an existing database, the target is rebuilt from its newest version
                    // (the one just saved, or the current one for -from-db), so every copy in this
                    // branch comes from the database.
                    if ((fromDb || fromCloud || fromFolder) && dbExists)
                    {
                        checkPermission(targetPath, true);
                        List<string> filesPath = getFilesFromDb(downloadPath);
                        filesPath.AddRange(unzipFiles(filesPath, downloadPath));
                        update(downloadPath, filesPath, targetPath);
                        // Checked again before updateAppConfig rewrites app.config, which the copy
                        // may have added or replaced.
                        checkPermission(targetPath, true);
                        updateAppConfig(targetPath, true);
                    }

                    // Skipped when the new-installation branch has already created and updated the
                    // schema.
                    if (dbUpdate && !createdSchemaAfterDb)
                    {
                        ensureDBCreated(targetPath);
                        updateSchema(targetPath);
                    }

                    if (Directory.Exists(downloadPath))
                    {
                        dlgUpdate.ReportProgress(0, "Deleting temperory files...");
                        deleteDirectory(downloadPath);
                    }

                    if (launchApp != null)
                    {
                        dlgUpdate.ReportProgress(0, "Updating Done. Starting application...");
                        // The launch path is resolved relative to the target folder and started
                        // with no arguments.
                        System.Diagnostics.Process.Start(Uri.UnescapeDataString(new Uri(new Uri(targetPath), launchApp).AbsolutePath).Replace("/", Path.DirectorySeparatorChar.ToString()), "");
                    }
                    else
                        dlgUpdate.ReportProgress(0, "Updating Done");
                }
            }
            catch (Exception ex)
            {
                // On failure only the zip files in the update folder are removed; extracted files
                // stay in place.
                if (Directory.Exists(downloadPath))
                {
                    var files = Directory.GetFiles(downloadPath, "*.zip");
                    foreach (var file in files)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch { }
                    }
                }

                // The message shown and logged joins the exception's message with its inner
                // exception's message, one level deep.
                string err = ex.Message;
                if (ex.InnerException != null)
                    err += " " + ex.InnerException.Message;
                logs.Add(err);

                // The dialog is kept on top while the error is reported and released afterwards;
                // each change runs on the UI thread through Invoke.
                dlgUpdate.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    dlgUpdate.TopMost = true;
                }));
                dlgUpdate.ReportError(err);
                dlgUpdate.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    dlgUpdate.TopMost = false;
                }));
                // Waits until the dialog's message loop ends, that is until the dialog is closed,
                // before rethrowing.
                th.Join();
                throw ex;
            }
            // Reached only after a successful run that did not return early.
            if (logs.Count > 0)
            {
                StreamWriter sw = null;
                try
                {
                    // Any failure while writing the log is ignored, and the writer is closed in
                    // the finally block.
                    try
                    {
                        string logFolder = targetPath;
                        // Adds a separator when the folder does not already end with one.
                        if (logFolder.LastIndexOf(Path.DirectorySeparatorChar) < logFolder.Length - 1)
                            logFolder += Path.DirectorySeparatorChar;

                        sw = File.CreateText(logFolder + @"Updater.log");
                        // Header with the local time and the copy pattern, underlined with one
                        // dash per character.
                        string headText = "Update log file; Log Date: " + DateTime.Now.ToString() + " Pattern: " + PATTERN;
                        sw.WriteLine(headText);
                        for (int i = 0; i < headText.Length; i++)
                            sw.Write('-');
                        sw.WriteLine();
                        foreach (var log in logs)
                            sw.WriteLine(log);
                        sw.Flush();
                    }
                    catch { }
                }
                finally
                {
                    if (sw != null)
                    {
                        sw.Close();
                        sw.Dispose();
                    }
                }
            }
        }
    }
}
