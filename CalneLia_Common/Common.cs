/*
 * Shared steps for an installer or updater. They read identity values from the registry and the
 * environment, load a product XML config whose Release elements are picked by type, update service
 * files, adjust SQL Server and PostgreSQL settings, download files and post a SOAP report. Every
 * public step returns a LoggingObjCollection, alone or in a Tuple with a value, and builds it
 * through Run. Exceptions therefore reach callers only from the few methods not wrapped in Run,
 * and become failed entries everywhere else. The config steps take the XDocument from
 * readXMLconfig. The SQL Server steps take the connection string that checkSQLLogin returns.
 */
using Microsoft.Win32;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace CalneLia_Common
{
    public class Common
    {
        /// <summary>
        /// Ends with a backslash, so callers append a subfolder name directly, as in EDTFolder +
        /// "Updates\\".
        /// </summary>
        public const string EDTFolder = "C:\\Program Files (x86)\\Apollosoft\\EDT\\";
        /// <summary>
        /// Full key path including the hive name, the form Registry.GetValue takes.
        /// </summary>
        public const string EDTKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Apollosoft\\EDT";

        /// <summary>
        /// One report line. Run sets ReturnToDash on every error entry, the Identity steps set it
        /// on success too, and checks set it when they fail; routine success entries leave it
        /// false.
        /// </summary>
        public class LoggingObj
        {
            public string EventStr { get; set; }
            public string MessageStr { get; set; }
            public bool Success { get; set; }
            public bool ReturnToDash { get; set; }
        }

        public class LoggingObjCollection : List<LoggingObj>
        {
            /// <summary>
            /// Builds the entry in place; the inherited List.Add(LoggingObj) stays available, which
            /// is what AddRange merging relies on.
            /// </summary>
            public void Add(string eventStr, string messageStr, bool success, bool returnToDash)
            {
                Add(new LoggingObj { EventStr = eventStr, MessageStr = messageStr, Success = success, ReturnToDash = returnToDash });
            }
        }

        //Run a step; any exception becomes a failed entry for the report
        static LoggingObjCollection Run(string eventStr, Action<LoggingObjCollection> step)
        {
            // The log exists before the step runs, so entries the step added before throwing are
            // kept and the ERROR entry follows them.
            LoggingObjCollection log = new LoggingObjCollection();
            try
            {
                step(log);
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, and eventStr is used only here, for naming
                // the failed step.
                log.Add(eventStr, "ERROR: " + ex.Message, false, true);
            }
            return log;
        }

        /// <summary>
        /// value starts as the fallback and is overwritten only when step returns. A throw leaves
        /// the fallback: for example, getClinSysID gives 0 when the registry value is missing.
        /// </summary>
        static Tuple<T, LoggingObjCollection> Run<T>(string eventStr, T failed, Func<LoggingObjCollection, T> step)
        {
            T value = failed;
            LoggingObjCollection log = Run(eventStr, l => value = step(l));
            return Tuple.Create(value, log);
        }

        static object RegistryValue(string name)
        {
            // With a null default, a missing key and a missing value both give null, and this
            // turns either into an exception that the calling Run records.
            return Registry.GetValue(EDTKey, name, null) ?? throw new Exception(name + " is not set in " + EDTKey);
        }

        static XElement Release(XDocument config, string release)
        {
            // Matches the type attribute ignoring case, and the first match wins when types
            // repeat. With the empty XDocument that readXMLconfig returns on failure, Root is null
            // and this throws, which the enclosing Run records as an error.
            return config.Root.Elements("Release").FirstOrDefault(r => string.Equals((string)r.Attribute("type"), release, StringComparison.OrdinalIgnoreCase)) ?? throw new Exception("No " + release + " release in the config");
        }



        //Identity
        public static void removeLogFile(string dir)
        {
            // Not wrapped in Run: File.Delete ignores a missing file, but a missing directory or a
            // locked file throws to the caller.
            File.Delete(dir + "\\CalneLia.log");
        }

        static Tuple<string, LoggingObjCollection> Identity(string eventStr, Func<string> read)
        {
            // The value read is also the logged message, with Success and ReturnToDash both true;
            // on failure the caller gets "unknown".
            return Run(eventStr, "unknown", log => { string value = read(); log.Add(eventStr, value, true, true); return value; });
        }

        public static Tuple<string, LoggingObjCollection> getNatCode() { return Identity("NatCode", () => (string)RegistryValue("NatCode")); }
        public static Tuple<int, LoggingObjCollection> getClinSysID()
        {
            // Convert.ToInt32 takes a DWORD or a numeric string; anything else throws and 0 comes
            // back.
            return Run("ClinSysID", 0, log => { int id = Convert.ToInt32(RegistryValue("ClinSysID")); log.Add("ClinSysID", id.ToString(), true, true); return id; });
        }
        /// <summary>
        /// Only ID 28 maps to a name. Any other ID, such as 5, gives "unknown (ID 5)" and is still
        /// logged as a success.
        /// </summary>
        public static Tuple<string, LoggingObjCollection> getClinSysName(int id) { return Identity("Clinical System", () => id == 28 ? "LANDERIO" : "unknown (ID " + id + ")"); }
        public static Tuple<string, LoggingObjCollection> getUserName() { return Identity("User", () => Environment.UserName); }
        public static Tuple<string, LoggingObjCollection> getMachineName() { return Identity("Machine", () => Environment.MachineName); }
        public static Tuple<string, LoggingObjCollection> LogLMISessionID() { return Identity("LMI Session", () => (string)RegistryValue("LMISessionName")); }

        public static Tuple<bool, LoggingObjCollection> ranAsAdmin()
        {
            return Run("Admin", false, log =>
            {
                // Tests the current process token, so under UAC a member of Administrators running
                // without elevation gets false.
                bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                // Success mirrors the result, so a non-admin run is a failed entry.
                log.Add("Admin", admin ? "Ran as administrator" : "Not ran as administrator", admin, true);
                return admin;
            });
        }

        /// <summary>
        /// Not wrapped in Run: a missing folder is ignored, but access or locking errors from the
        /// recursive delete reach the caller.
        /// </summary>
        public static void DeleteEvmeriaSupport()
        {
            try
            {
                Directory.Delete(EDTFolder + "EvmeriaSupport", true);
            }
            catch (DirectoryNotFoundException)
            {
            }
        }



        //Config
        public static Tuple<XDocument, LoggingObjCollection> readXMLconfig(string product, string folder)
        {
            // For example, folder "F" and product "P" give the fixed base folder followed by
            // F\P.xml.
            string path = "C:\\Program Files (x86)\\Apollosoft\\" + folder + "\\" + product + ".xml";
            // The fallback is an XDocument with no root; see Release for what later steps do with
            // it.
            return Run("ConfigXml", new XDocument(), log =>
            {
                // The using block closes the file before the loaded document is returned.
                using (FileStream file = File.OpenRead(path))
                {
                    XDocument config = XDocument.Load(file);
                    log.Add("ConfigXml", "Loaded " + path, true, false);
                    return config;
                }
            });
        }

        public static Tuple<string, LoggingObjCollection> checkVersion(string productVersion, XDocument config, bool qa)
        {
            // qa selects the Test release, otherwise the Live release.
            string type = qa ? "Test" : "Live";
            return Run("Version", "", log =>
            {
                string version = (string)Release(config, type).Element("Version");
                // Exact ordinal comparison, so "1.2" and "1.2.0" count as different.
                bool current = version == productVersion;
                log.Add("Version", current ? type + " release " + version : "This build " + productVersion + " must not update: the " + type + " release is " + version, current, !current);
                // The returned name is the type attribute Release looks up, so it can serve as
                // release for later steps; an empty result means the versions differ.
                return current ? type : "";
            });
        }

        public static Tuple<string, LoggingObjCollection> getWebReference(XDocument config, string release)
        {
            return Run("WebReference", "", log =>
            {
                // A release without a WebReference element is an error, and the caller gets "".
                string url = (string)Release(config, release).Element("WebReference") ?? throw new Exception("No WebReference in the " + release + " release");
                log.Add("WebReference", url, true, false);
                return url;
            });
        }



        //Files and registry settings
        public static LoggingObjCollection checkDirSize(string dir)
        {
            // Sums every file below dir and divides by 1048576, so 3,145,728 bytes shows as "3.00
            // MB" (the decimal separator follows the current culture). An unreadable subfolder
            // makes the whole step an error entry.
            return Run("DirSize", log => log.Add("DirSize", dir + ": " + (new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1048576.0).ToString("0.00") + " MB", true, false));
        }

        public static LoggingObjCollection EnableSqlServerTcp(string machine, string instance, string versionName, int major)
        {
            return Run("SQLServer TCP", log =>
            {
                // "." means this machine; any other name opens that machine's registry remotely.
                using (RegistryKey hklm = machine == "." ? Registry.LocalMachine : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, machine))
                using (RegistryKey tcp = hklm.CreateSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\MSSQL" + major + "." + instance + "\\MSSQLServer\\SuperSocketNetLib\\Tcp"))
                {
                    // Equals(object, object) compares the boxed DWORD with the int 1, so a value
                    // stored as the string "1" does not count and is overwritten as a DWORD.
                    bool enabled = Equals(tcp.GetValue("Enabled"), 1);
                    if (!enabled) tcp.SetValue("Enabled", 1, RegistryValueKind.DWord);
                    log.Add("SQLServer TCP", "SQL Server " + versionName + " TCP " + (enabled ? "already enabled" : "enabled"), true, false);
                }
            });
        }

        public static LoggingObjCollection updatePostgresqlConfV10()
        {
            const string path = "C:\\Program Files\\PostgreSQL\\10\\data\\pg_hba.conf", line = "host all all 127.0.0.1/32 trust";
            return Run("pg_hba.conf", log =>
            {
                // Split with a null separator breaks on any whitespace, and rejoining with single
                // spaces lets a line with tabs or extra spaces still match. A commented-out copy
                // of the line does not match.
                bool there = File.ReadAllLines(path).Any(l => string.Join(" ", l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) == line);
                // The leading newline keeps the entry off the end of a last line that has no line
                // break.
                if (!there) File.AppendAllText(path, Environment.NewLine + line + Environment.NewLine);
                log.Add("pg_hba.conf", (there ? "Already holds " : "Added ") + line, true, false);
            });
        }

        public static LoggingObjCollection updateRegulatorConfigAWS(XDocument config, string release, string natCode)
        {
            return Run("RegulatorConfig", log =>
            {
                XElement regulatorConfig = Release(config, release).Element("RegulatorConfig");
                // Writes the whole element, its own tag included, replacing every {NatCode} token
                // and overwriting the file. A release without the element leaves the file
                // untouched and still logs success.
                if (regulatorConfig != null) File.WriteAllText(EDTFolder + "EvmeriaRegulator\\RegulatorConfig.xml", regulatorConfig.ToString().Replace("{NatCode}", natCode));
                log.Add("RegulatorConfig", regulatorConfig == null ? "Unchanged: no RegulatorConfig in the " + release + " release" : "RegulatorConfig.xml written for " + natCode, true, false);
            });
        }

        public static LoggingObjCollection checkA3Status()
        {
            return Run("A3Status", log =>
            {
                // Read directly rather than through RegistryValue, so a missing value is logged as
                // "not set", a failed check, instead of raising an error. A non-string value makes
                // the cast throw instead.
                string status = (string)Registry.GetValue(EDTKey, "A3Status", null);
                // Only the exact, case-sensitive text "OK" passes.
                log.Add("A3Status", "A3 status " + (status ?? "not set"), status == "OK", status != "OK");
            });
        }



        //Services
        public static LoggingObjCollection StartService(string name, int retries, int waitMs) { return SetService(name, retries, waitMs, ServiceControllerStatus.Running); }
        /// <summary>
        /// Stopping always waits up to 30 seconds per attempt.
        /// </summary>
        public static LoggingObjCollection StopService(string name, int retries) { return SetService(name, retries, 30000, ServiceControllerStatus.Stopped); }

        /// <summary>
        /// Makes up to retries + 1 attempts with no pause between them. The exception filter
        /// retries only while attempt &lt; retries, so the last attempt's exception escapes to Run;
        /// retries 3 gives up to 4 tries. A failed Start or Stop, a WaitForStatus timeout or an
        /// unknown service name all take the retry path.
        /// </summary>
        static LoggingObjCollection SetService(string name, int retries, int waitMs, ServiceControllerStatus wanted)
        {
            return Run(name, log =>
            {
                using (ServiceController service = new ServiceController(name))
                    for (int attempt = 0; ; attempt++)
                        try
                        {
                            // Status is checked first on every pass, so a service that reached the
                            // wanted state during an earlier, failed attempt is logged as
                            // "already" and not started or stopped again.
                            if (service.Status == wanted)
                            {
                                log.Add(name, "already " + wanted, true, false);
                                return;
                            }
                            if (wanted == ServiceControllerStatus.Running) service.Start(); else service.Stop();
                            service.WaitForStatus(wanted, TimeSpan.FromMilliseconds(waitMs));
                            log.Add(name, wanted == ServiceControllerStatus.Running ? "started" : "stopped", true, false);
                            return;
                        }
                        catch when (attempt < retries)
                        {
                            // ServiceController caches Status, so it must be refreshed before the
                            // next pass reads it.
                            service.Refresh();
                        }
            });
        }

        public static LoggingObjCollection checkServiceStatus(string name, int retries)
        {
            return Run(name, log =>
            {
                using (ServiceController service = new ServiceController(name))
                {
                    // Only waits, polling once a second up to retries times (retries 5 waits about
                    // 5 seconds at most); it never stops the service itself.
                    for (int attempt = 0; service.Status != ServiceControllerStatus.Stopped && attempt < retries; attempt++)
                    {
                        Thread.Sleep(1000);
                        service.Refresh();
                    }
                    // Any state other than Stopped after the wait, including StopPending, is a
                    // failed entry.
                    bool stopped = service.Status == ServiceControllerStatus.Stopped;
                    log.Add(name, "status " + service.Status, stopped, !stopped);
                }
            });
        }

        public static LoggingObjCollection checkServiceStatusFinal(string name, int retries, int waitMs)
        {
            return Run(name, log =>
            {
                using (ServiceController service = new ServiceController(name))
                {
                    // StartService works through its own ServiceController, so this instance's
                    // cached status is stale until the Refresh below.
                    if (service.Status != ServiceControllerStatus.Running) log.AddRange(StartService(name, retries, waitMs));
                    service.Refresh();
                    bool running = service.Status == ServiceControllerStatus.Running;
                    // Only Running counts as success.
                    log.Add(name, "final status " + service.Status, running, !running);
                }
            });
        }

        public static LoggingObjCollection evmeriaADC(string release) { return updateService("EvmeriaDataCollection", release); }
        public static LoggingObjCollection evmeriaGuardian(string release) { return updateService("EvmeriaGuardian", release); }

        //Copy the files staged for this release over the service's own, then start it
        static LoggingObjCollection updateService(string name, string release)
        {
            // The copy runs in its own Run, and StartService runs whatever its outcome, so a
            // failed copy still tries to start the service. The service is not stopped here; when
            // it is already running, StartService only logs "already Running".
            LoggingObjCollection log = Run(name, l =>
            {
                FileInfo[] files;
                try
                {
                    // Staging folder is EDTFolder\Updates\<release>\<name>. Only its top-level
                    // files are taken, not subfolders.
                    files = new DirectoryInfo(EDTFolder + "Updates\\" + release + "\\" + name).GetFiles();
                }
                catch (DirectoryNotFoundException)
                {
                    // A missing staging folder means nothing to copy, logged as "no update
                    // required".
                    files = new FileInfo[0];
                }
                // Overwrites same-named files in EDTFolder\<name>\.
                foreach (FileInfo file in files) file.CopyTo(EDTFolder + name + "\\" + file.Name, true);
                l.Add(name, files.Length == 0 ? "no update required" : "updated " + files.Length + " file(s) from " + release, true, false);
            });
            // StartService with 3 retries and up to 60 seconds of waiting per attempt.
            log.AddRange(StartService(name, 3, 60000));
            return log;
        }



        //Web
        public static LoggingObjCollection downloadFiles(XDocument config, string release, string folder)
        {
            return Run("Download", log =>
            {
                // Each download runs in its own nested Run, so one failure is logged and the loop
                // goes on. The outer Run catches errors from Release and from working out the
                // paths.
                foreach (XElement download in Release(config, release).Elements("Download"))
                {
                    string url = (string)download.Attribute("url");
                    string file = folder == "" ? (string)download.Attribute("file") : Path.Combine(folder, Path.GetFileName(new Uri(url).LocalPath));
                    log.AddRange(Run("Download", l =>
                    {
                        using (WebClient web = new WebClient()) web.DownloadFile(url, file);
                        l.Add("Download", url + " to " + file, true, false);
                    }));
                }
            });
        }

        public static Tuple<bool, LoggingObjCollection> IMKeyDeliverySuccess(string natCode, int clinSysID, string installerVersion, string message, bool result, string url)
        {
            return Run("IMKeyDelivery", false, log =>
            {
                // A SOAP 1.1 envelope whose body elements are in the tempuri namespace.
                XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", tempuri = "http://tempuri.org/";
                XElement envelope = new XElement(soap + "Envelope", new XElement(soap + "Body", new XElement(tempuri + "IMKeyDeliverySuccess",
                    new XElement(tempuri + "NatCode", natCode), new XElement(tempuri + "ClinSysID", clinSysID), new XElement(tempuri + "InstallerVersion", installerVersion),
                    new XElement(tempuri + "Message", message), new XElement(tempuri + "Result", result))));
                using (WebClient web = new WebClient { Encoding = Encoding.UTF8 })
                {
                    web.Headers["Content-Type"] = "text/xml; charset=utf-8";
                    // SOAP 1.1 sends the action as a quoted header value.
                    web.Headers["SOAPAction"] = "\"http://tempuri.org/IMKeyDeliverySuccess\"";
                    // UploadString POSTs the envelope by default. An HTTP error throws, so false
                    // comes back through Run. Success needs some IMKeyDeliverySuccessResult
                    // element whose text casts to true; text that is not a boolean throws.
                    bool posted = XDocument.Parse(web.UploadString(url, envelope.ToString())).Descendants(tempuri + "IMKeyDeliverySuccessResult").Any(r => (bool)r);
                    log.Add("IMKeyDelivery", posted ? "Report posted" : "The web service did not accept the report", posted, !posted);
                    return posted;
                }
            });
        }



        //SQL Server
        public static Tuple<string, LoggingObjCollection> checkSQLLogin()
        {
            return Run("SQL Login", "", log =>
            {
                // Falls back to a fixed local named instance when the registry holds no SQLServer
                // value.
                string server = (string)Registry.GetValue(EDTKey, "SQLServer", null) ?? ".\\APOLLOMED", error = "";
                string start = "Data Source=" + server + ";Initial Catalog=Evmeria;";
                // Tries integrated security first, then sa with the registry password. A missing
                // SaPassword value gives an empty password. The first string that opens is
                // returned and is the conn the SQL steps below take.
                foreach (string conn in new[] { start + "Integrated Security=True", start + "User ID=sa;Password=" + Registry.GetValue(EDTKey, "SaPassword", "") })
                    try
                    {
                        using (SqlConnection connection = new SqlConnection(conn)) connection.Open();
                        log.Add("SQL Login", "Connected to " + server + (conn.Contains("User ID=sa") ? " as sa" : " with integrated security"), true, false);
                        return conn;
                    }
                    catch (Exception ex)
                    {
                        // Only the last failure is kept, so the thrown message carries the sa
                        // attempt's error.
                        error = ex.Message;
                    }
                throw new Exception("No login to " + server + " opened: " + error);
            });
        }

        /// <summary>
        /// All callers in this class pass timeout 0, which SqlCommand treats as no time limit.
        /// </summary>
        public static LoggingObjCollection executeSQL(string conn, string sql, string name, int timeout, params SqlParameter[] parameters)
        {
            return Run(name, log =>
            {
                using (SqlConnection connection = new SqlConnection(conn))
                using (SqlCommand command = new SqlCommand(sql, connection) { CommandTimeout = timeout })
                {
                    command.Parameters.AddRange(parameters);
                    connection.Open();
                    // ExecuteNonQuery returns affected rows for INSERT, UPDATE and DELETE, and -1
                    // for other statements such as CREATE, so those log "done, -1 row(s)".
                    log.Add(name, "done, " + command.ExecuteNonQuery() + " row(s)", true, false);
                }
            });
        }

        /// <summary>
        /// Keeps only the log and drops the value.
        /// </summary>
        public static LoggingObjCollection executeSQLwithResult(string conn, string sql, string name) { return executeSQLwithResultSetSourceConfigDirValue(conn, sql, name).Item2; }

        public static Tuple<string, LoggingObjCollection> executeSQLwithResultSetSourceConfigDirValue(string conn, string sql, string name)
        {
            return Run(name, "", log =>
            {
                using (SqlConnection connection = new SqlConnection(conn))
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    connection.Open();
                    object value = command.ExecuteScalar();
                    // ExecuteScalar gives the first column of the first row: null for no rows and
                    // DBNull for a SQL NULL. Both count as an error, and the caller gets "".
                    if (value == null || value is DBNull) throw new Exception("no value returned");
                    log.Add(name, value.ToString(), true, false);
                    return value.ToString();
                }
            });
        }

        public static LoggingObjCollection setLoaderTypeRunDuration(XDocument config, string release, string conn)
        {
            return Run("LoaderType2", log =>
            {
                // One parameterised UPDATE per LoaderType element, each in its own executeSQL Run,
                // so one failing row does not stop the others.
                foreach (XElement loader in Release(config, release).Elements("LoaderType"))
                    log.AddRange(executeSQL(conn, "UPDATE LoaderType2 SET RunIndicator = @RunIndicator, RunDuration = @RunDuration WHERE LoaderType = @LoaderType", "LoaderType2 " + (string)loader.Attribute("name"), 0,
                        new SqlParameter("@LoaderType", (string)loader.Attribute("name")), new SqlParameter("@RunIndicator", (string)loader.Attribute("RunIndicator")), new SqlParameter("@RunDuration", (string)loader.Attribute("RunDuration"))));
            });
        }

        public static LoggingObjCollection setSourceConfigValues(XDocument config, string release, string conn)
        {
            // One UPDATE sets the VERSION row to the release's Version and the RELEASE row to the
            // release name: release "Live" with Version 2.1 gives VERSION=2.1 and RELEASE=Live.
            // Release runs before executeSQL, so a missing release fails inside the outer Run.
            return Run("SourceConfiguration", log => log.AddRange(executeSQL(conn, "UPDATE SourceConfiguration SET Value = CASE Name WHEN 'VERSION' THEN @Version ELSE @Release END WHERE Name IN ('VERSION', 'RELEASE')", "SourceConfiguration VERSION and RELEASE", 0,
                new SqlParameter("@Version", (string)Release(config, release).Element("Version")), new SqlParameter("@Release", release))));
        }

        public static LoggingObjCollection SQLServerIntegratedLogin(string conn)
        {
            // No WHERE clause, so every row gets the same integrated-security string for the named
            // instance on this machine.
            return executeSQL(conn, "UPDATE Evmeria_LoaderConnections SET ConnectionString = @ConnectionString", "SQLServerIntegratedLogin", 0,
                new SqlParameter("@ConnectionString", "Data Source=" + Environment.MachineName + "\\APOLLOMED;Initial Catalog=Evmeria;Integrated Security=True"));
        }

        public static LoggingObjCollection runCustomSQLFromXML(XDocument config, string release, string conn, int clinSysID)
        {
            return Run("CustomSQL", log =>
            {
                // The ID is compared as text with the attribute: 28 matches clinSysID="28", and
                // elements without the attribute never match. Each element's text runs as one
                // batch.
                foreach (XElement custom in Release(config, release).Elements("CustomSQL").Where(c => (string)c.Attribute("clinSysID") == clinSysID.ToString()))
                    log.AddRange(executeSQL(conn, custom.Value, "CustomSQL", 0));
            });
        }

        /// <summary>
        /// Returns SQL text only. Quotes in the password are doubled so the value stays inside the
        /// N'...' literal.
        /// </summary>
        public static string SQL_IM1_Reset_SA_Password() { return "ALTER LOGIN sa WITH PASSWORD = N'" + ((string)Registry.GetValue(EDTKey, "SaPassword", "")).Replace("'", "''") + "'; ALTER LOGIN sa ENABLE"; }
        public static string SQL_IM1_UpdateMetrics_RunInHour() { return "UPDATE RunInHourMetrics SET LastUpdated = GETDATE()"; }
        public static string SQL_IM1_GetSourceConfigValues_RUNINHOUR() { return "SELECT Value FROM SourceConfiguration WHERE Name = 'RUNINHOUR'"; }
        public static string SQL_IM1_GetSourceConfigValue_DIRECTORY() { return "SELECT Value FROM SourceConfiguration WHERE Name = 'DIRECTORY'"; }
        public static string SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_SourceManager_Configuration(string mode)
        {
            return CreateAlterProcedure(mode, "Evmeria_SourceManager_Configuration", "@NatCode nvarchar(20) AS UPDATE SourceConfiguration SET Value = @NatCode WHERE Name = 'NATCODE'");
        }
        /// <summary>
        /// Doubles quotes in natCode so it stays inside the N'...' literal.
        /// </summary>
        public static string SQL_IM1_RUN_PROCEDURE_Evmeria_SourceManager_Configuration(string natCode) { return "EXEC Evmeria_SourceManager_Configuration @NatCode = N'" + natCode.Replace("'", "''") + "'"; }
        public static string SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_LoaderConnectionDetails(string mode)
        {
            return CreateAlterProcedure(mode, "Evmeria_LoaderConnectionDetails", "AS SELECT LoaderType, ConnectionString FROM Evmeria_LoaderConnections");
        }
        public static string SQL_IM1_UpdateRegulatorConfigTable() { return "UPDATE RegulatorConfig SET ClinicalSystem = 'LANDERIO'"; }
        public static string SQL_IM1_CREATE_PROCEDURE_Evmeria_LogInsertExtendedV1_1()
        {
            // CREATE PROCEDURE must start its batch, so it runs through EXEC. The OBJECT_ID test
            // makes a repeat run do nothing.
            return "IF OBJECT_ID('Evmeria_LogInsertExtendedV1_1') IS NULL EXEC('CREATE PROCEDURE Evmeria_LogInsertExtendedV1_1 @Source nvarchar(100), @Message nvarchar(max) AS INSERT INTO Evmeria_Log (Source, Message, Logged) VALUES (@Source, @Message, GETDATE())')";
        }
        /// <summary>
        /// A plain CREATE TABLE, which fails when the table already exists.
        /// </summary>
        public static string SQL_IM1_LANDERIO_LASTLOADED() { return "CREATE TABLE IM1inPS_lastloaded (TableName nvarchar(128) PRIMARY KEY, LastLoaded datetime)"; }

        //CREATE adds a placeholder only when the procedure is missing; ALTER gives it its body
        static string CreateAlterProcedure(string mode, string name, string body)
        {
            // Any mode other than the exact, case-sensitive "CREATE" yields ALTER. So "CREATE"
            // must run first for a missing procedure, then another mode supplies the body. The
            // body text carries any parameter list: "@NatCode nvarchar(20) AS ..." gives ALTER
            // PROCEDURE name @NatCode nvarchar(20) AS ...
            return mode == "CREATE" ? "IF OBJECT_ID('" + name + "') IS NULL EXEC('CREATE PROCEDURE " + name + " AS RETURN 0')" : "ALTER PROCEDURE " + name + " " + body;
        }



        //PostgreSQL
        public static LoggingObjCollection runPostGresSQLFile(string path, int clinSysID, string password, int port)
        {
            return Run("PostgreSQL", log =>
            {
                string sql = File.ReadAllText(path);
                using (NpgsqlConnection connection = new NpgsqlConnection("Host=localhost;Port=" + port + ";Username=postgres;Database=postgres" + (password == null ? "" : ";Password=" + password)))
                using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
                {
                    connection.Open();
                    // The whole file is sent as one command text.
                    command.ExecuteNonQuery();
                    // clinSysID is used only in this message.
                    log.Add("PostgreSQL", "Ran " + path + " for clinical system " + clinSysID, true, false);
                }
            });
        }
    }
}
