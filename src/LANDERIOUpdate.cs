using CalneLia_Common;
using System;
using System.Windows.Forms;
using System.Xml.Linq;

namespace BrivoLio
{
    public partial class LANDERIOUpdate : Form
    {
        /// <summary>
        /// All update work runs synchronously in this form's Load handler; the window is only a log
        /// view, and it is shown only with the showui argument.
        /// </summary>
        public LANDERIOUpdate()
        {
            InitializeComponent();
        }

        //Declarations   
        string releaseType = "unknown";
        bool ranAsAdmin = false;
        bool showUI = false;
        string returnMessage;
        string errorMessages;
        string LogLMISessionName = "unknown";
        /// <summary>
        /// Starts true and is only ever set to false, by any failing entry in Logging. A later
        /// success never restores it.
        /// </summary>
        bool Result = true;
        string NatCode = "unknown";
        string userName = "unknown";
        string machineName = "unknown";
        string InstallerVersion = "version unknown";
        int ClinSysID = 0;
        string ClinSysName = "unknown";
        XDocument Config;
        string SourceConfigDirValue = "NotSet";
        bool QA = false;
        string webReference = "UNKNOWN";
        int retries = 10;
        string connectionString = "UNKNOWN";



        private void LANDERIOUpdate_Load(object sender, EventArgs e)
        {

            // Runs before any step logs anything, so the log file holds only this run's entries.
            Common.removeLogFile(Application.StartupPath);



            //If commandline parameters are supplied then check them here
            string ComLine = "";
            // The first element is the program's own path, so it is tested against the same
            // switches as the real arguments.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                ComLine = ComLine + arg;
                // Matching is a case-insensitive substring test, so "/showui" and "-ShowUI" both
                // match. An argument holding two switch names only sets the first one tested here.
                if (arg.ToLower().Contains("showui"))
                {
                    showUI = true;
                }
                else if (arg.ToLower().Contains("qateam"))
                {
                    QA = true;
                }
                else if (arg.ToLower().Contains("retries"))
                {
                    //Strip "/retries=" and then convert to int to continue retries
                    try
                    {
                        // "retries=5" parses here. For "/retries=5" this leaves "/5", which
                        // throws, so the catch strips "/retries=" instead and gets 5.
                        retries = int.Parse(arg.ToLower().Replace("retries=", ""));
                    }
                    catch
                    {
                        retries = int.Parse(arg.ToLower().Replace("/retries=", ""));
                    }
                }
            }

            // Hidden run: no icon and minimised; the designer already starts the form Minimized.
            if (showUI == false)
            {

                Visible = false;
                this.ShowIcon = false;
                WindowState = FormWindowState.Minimized;

            }
            else
            {
                ShowInTaskbar = true;
                this.ShowIcon = true;
                WindowState = FormWindowState.Normal;
            }

            //Refresh the form to allow it to be shown
            this.Refresh();


            // Each Common call returns a value plus its own log entries. LoggingCol replays those
            // entries, so they reach the file and window and can clear Result.
            Tuple<string, Common.LoggingObjCollection> getNatCode = Common.getNatCode();
            NatCode = getNatCode.Item1;
            LoggingCol(getNatCode.Item2);


            Tuple<int, Common.LoggingObjCollection> getClinSysID = Common.getClinSysID();
            ClinSysID = getClinSysID.Item1;
            LoggingCol(getClinSysID.Item2);


            // Needs ClinSysID, so it must stay after getClinSysID.
            Tuple<string, Common.LoggingObjCollection> getClinSysName = Common.getClinSysName(ClinSysID);
            ClinSysName = getClinSysName.Item1;
            LoggingCol(getClinSysName.Item2);



            Tuple<string, Common.LoggingObjCollection> getUserName = Common.getUserName();
            userName = getUserName.Item1;
            LoggingCol(getUserName.Item2);



            Tuple<string, Common.LoggingObjCollection> getMachineName = Common.getMachineName();
            machineName = getMachineName.Item1;
            LoggingCol(getMachineName.Item2);



            //Get session name for LMI session report
            Tuple<string, Common.LoggingObjCollection> LogLMISessionID = Common.LogLMISessionID();
            LogLMISessionName = LogLMISessionID.Item1;
            LoggingCol(LogLMISessionID.Item2);

            //Check Ran As Admin
            Tuple<bool, Common.LoggingObjCollection> raa = Common.ranAsAdmin();
            ranAsAdmin = raa.Item1;
            LoggingCol(raa.Item2);


            //Delete EvmeriaSupport utilities
            Common.DeleteEvmeriaSupport();


            //Create the InstallerVersion with the Product Version
            InstallerVersion = Application.ProductVersion + " - IM LANDERIO update";





            Tuple<XDocument, Common.LoggingObjCollection> readXMLconfig = Common.readXMLconfig(Application.ProductName, "EDT");
            // A document with no root skips every step below except the web post.
            Config = readXMLconfig.Item1;
            LoggingCol(readXMLconfig.Item2);


            //EXIT if there is no config xml file
            if (null != Config.Root)
            {

                //Check the version is current and can be updated - QA loads test
                Tuple<string, Common.LoggingObjCollection> checkVersion = Common.checkVersion(Application.ProductVersion, Config, QA);
                // An empty releaseType means this build must not update. A non-empty one names the
                // release section used by the later config reads.
                releaseType = checkVersion.Item1;
                LoggingCol(checkVersion.Item2);


                //Check the webReference is set in the config file
                Tuple<string, Common.LoggingObjCollection> getWebReference = Common.getWebReference(Config, releaseType);
                // Read before the version gate, so WebServiceUpdate has a web reference even when
                // the update is skipped.
                webReference = getWebReference.Item1;
                LoggingCol(getWebReference.Item2);


                //EXIT if this app is the wrong version for this release
                if (!String.IsNullOrEmpty(checkVersion.Item1))
                {
                    //Start to update 

                    if (ClinSysID == 28)
                    {
                        //LANDERIO Update Events
                        Logging("Clinical System", "Generic IM Events to follow", true, false);


                        //Update Postgresql pg_hba.conf file
                        //Step 1
                        LoggingCol(Common.updatePostgresqlConfV10());


                        //Start SQL Service - needs a delay to let services start
                        //Step 3
                        LoggingCol(Common.StartService("MSSQL$APOLLOMED", 0, 60000));



                        //Stop Regulator
                        LoggingCol(Common.StopService("EvmeriaRegulator", 3));
                        // Confirms the Regulator has stopped before the database changes that
                        // follow.
                        LoggingCol(Common.checkServiceStatus("EvmeriaRegulator", 3));




                        //FIRST ATTEMPT
                        //Enable SQLServer TCP
                        //Step 4
                        LoggingCol(Common.EnableSqlServerTcp(".", "APOLLOMED", "2012", 11));

                        //Download Files
                        //Step 5
                        LoggingCol(Common.downloadFiles(Config, releaseType.ToLower(), ""));


                        //Get working connection to the main Evmeria DB
                        //Step 11
                        Tuple<string, Common.LoggingObjCollection> checkSQLLogin = Common.checkSQLLogin();
                        // Every SQL step below uses this connection. It comes after SQL Server is
                        // started (Step 3) and TCP is enabled (Step 4).
                        connectionString = checkSQLLogin.Item1;
                        LoggingCol(checkSQLLogin.Item2);



                        //Reset the sa password for IM1 Reporting
                        //Step 12
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_Reset_SA_Password(), "SQL_IM1_Reset_SA_Password", 0));



                        //Update LoaderType2, RunIndicator and RunDuration - To reset the loadertypes
                        //Step 14
                        LoggingCol(Common.setLoaderTypeRunDuration(Config, releaseType, connectionString));



                        //Update RunInHourMetrics timestamps to reflect version change is made at this time
                        //Step 15
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_UpdateMetrics_RunInHour(), "SQL_IM1_UpdateMetrics_RunInHour", 0));



                        //Check the RUNINHOUR value in SourceConfiguration
                        //Step 16
                        LoggingCol(Common.executeSQLwithResult(connectionString, Common.SQL_IM1_GetSourceConfigValues_RUNINHOUR(), "SQL_Check_RUNINHOUR"));




                        //Check the DIRECTORY value in SourceConfiguration and check the directory size. Get the directory value first so it can be tested.
                        //Step 17
                        Tuple<string, Common.LoggingObjCollection> executeSQLwithResultSetSourceConfigDirValue = Common.executeSQLwithResultSetSourceConfigDirValue(connectionString, Common.SQL_IM1_GetSourceConfigValue_DIRECTORY(), "SQL_Check_DIRECTORY");
                        // Kept so the directory named in SourceConfiguration can be size-checked
                        // next.
                        SourceConfigDirValue = executeSQLwithResultSetSourceConfigDirValue.Item1;
                        LoggingCol(executeSQLwithResultSetSourceConfigDirValue.Item2);

                        LoggingCol(Common.checkDirSize(SourceConfigDirValue));



                        //Create and Alter stored procedure Evmeria_SourceManager_Configuration
                        //Step 18
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_SourceManager_Configuration("CREATE"), "SQL_IM1_CREATE_PROCEDURE_Evmeria_SourceManager_Configuration", 0));
                        // CREATE then ALTER leaves the procedure at the supplied definition
                        // whether or not it already existed.
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_SourceManager_Configuration("ALTER"), "SQL_IM1_ALTER_PROCEDURE_Evmeria_SourceManager_Configuration", 0));


                        //Run stored procedure Evmeria_SourceManager_Configuration
                        //Step 19
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_RUN_PROCEDURE_Evmeria_SourceManager_Configuration(NatCode), "SQL_IM1_RUN_PROCEDURE_Evmeria_SourceManager_Configuration", 0));


                        //Create and Alter Evmeria_LoaderConnectionDetails stored procedure
                        //Step 20
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_LoaderConnectionDetails("CREATE"), "SQL_IM1_CREATE_PROCEDURE_Evmeria_LoaderConnectionDetails", 0));
                        // Same CREATE then ALTER pairing as Step 18.
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_LoaderConnectionDetails("ALTER"), "SQL_IM1_ALTER_PROCEDURE_Evmeria_LoaderConnectionDetails", 0));




                        //Change the SQLServer DB Evmeria_loaderconnections to integrated login for this machine
                        //Step 21
                        LoggingCol(Common.SQLServerIntegratedLogin(connectionString));



                        //Update LANDERIO RegulatorConfig table
                        //Step 22
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_UpdateRegulatorConfigTable(), "SQL_IM1_UpdateRegulatorConfigTable", 0));

                        //Create the stored procedure Evmeria_LogInsertExtendedV1_1
                        //Step 23
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_CREATE_PROCEDURE_Evmeria_LogInsertExtendedV1_1(), "SQL_IM1_CREATE_PROCEDURE_Evmeria_LogInsertExtendedV1_1", 0));



                        //Run CUSTOM INSERT and UPDATE SQL statements to populate table correctly
                        //Step 24
                        LoggingCol(Common.runCustomSQLFromXML(Config, releaseType, connectionString, ClinSysID));


                        //RegulatorConfig - Update or Restart the IM1 services
                        //Step 25
                        LoggingCol(Common.updateRegulatorConfigAWS(Config, releaseType, NatCode));






                        //LANDERIO Update Events
                        Logging("Clinical System", "Generic IM Events Complete", true, false);








                        //META-DATA UPGRADE EVENTS FOR LANDERIO
                        Logging("Clinical System", "LANDERIO Events to follow", true, false);



                        //LANDERIO ONLY - Create MDI table IM1inPS_lastloaded and don't check result as it will fail if exists
                        //Step 2600
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_LANDERIO_LASTLOADED(), "SQL_IM1_LANDERIO_LASTLOADED", 0));


                        //Run landeRio schema sql 
                        //Step 2601
                        LoggingCol(Common.runPostGresSQLFile("C:\\Program Files (x86)\\Apollosoft\\EDT\\IM1\\LandeRioConfigurationScripts\\im1inps_Schema_Config.sql", ClinSysID, null, 5440)); //default pg port is 5440 on live machines


                        //Run landeRio functions sql
                        //Step 2601
                        LoggingCol(Common.runPostGresSQLFile("C:\\Program Files (x86)\\Apollosoft\\EDT\\IM1\\LandeRioConfigurationScripts\\LANDERIO_function_11052020.sql", ClinSysID, null, 5440)); //default pg port is 5440 on live machines



                        //LANDERIO Update Events
                        Logging("Clinical System", "LANDERIO Events Complete", true, false);







                        //Update SourceConfigurationTable with Version  and Release
                        LoggingCol(Common.setSourceConfigValues(Config, releaseType, connectionString));



                        //Stop Data Collection Service
                        LoggingCol(Common.StopService("EvmeriaDataCollection", 3));


                        //ADC Restart and Update if required
                        LoggingCol(Common.evmeriaADC(releaseType));


                        //Stop Guardian Service
                        LoggingCol(Common.StopService("EvmeriaGuardian", 3));


                        //Guardian Restart and Update if required
                        LoggingCol(Common.evmeriaGuardian(releaseType));






                    }
                    else
                    {
                        // Logged as a failure for the web report, which sets Result to false. The
                        // service starts below still run.
                        Logging("Clinical System", "ERROR: System is " + ClinSysName + " - cannot run the IM1 LANDERIO update", false, true);
                    }



                    //START all services
                    LoggingCol(Common.StartService("EvmeriaRegulator", 3, 60000));
                    // These starts sit outside the clinical system check. They run whenever the
                    // version check passes, restarting the services stopped above.
                    LoggingCol(Common.StartService("EvmeriaDataCollection", 3, 60000));
                    LoggingCol(Common.StartService("EvmeriaGuardian", 3, 60000));



                    //Check status, restart services if not running
                    LoggingCol(Common.checkServiceStatusFinal("EvmeriaRegulator", 3, 60000));



                    //FINAL CHECK: check the A3 status
                    //Step 28
                    LoggingCol(Common.checkA3Status());




                }
            }
            else
            {
                // Logged as a failure for the web report, so the post reports FAILED.
                Logging("ConfigXml", "No root elements were found in the config", false, true);
            }






            //Always run this to return the result to the web app
            WebServiceUpdate();


            //Exit before form is visible (always set as runtime minimized. Use WindowState=Normal to show.) if showUI is false.
            if (!showUI)
            {
                // With showUI the form stays open showing the log until the user closes it.
                Application.Exit();
                this.Close();
            }

        }












        //Post the messages to the web service so they are stored in a table for the client app
        private void WebServiceUpdate()
        {
            // Up to 3 posts, with a 30 s wait after each failed one, including the last. The worst
            // case is 3 posts and 90 s of waiting, all on the UI thread.
            try
            {
                //Declare Result before the loop. 
                bool PostResult = false;


                //Run the WebPost up to 3 times to make sure it is posted and message is logged on return by the web application
                int innerRetries = 3;
                while (PostResult == false && innerRetries > 0)
                {
                    // Apostrophes are removed and newlines become " | " before the report is sent.
                    // " END." marks the end of the text.
                    Tuple<bool, Common.LoggingObjCollection> IMKeyDeliverySuccess = Common.IMKeyDeliverySuccess(NatCode, ClinSysID, InstallerVersion, returnMessage.Replace("'", "").Replace(Environment.NewLine, " | ") + " END.", Result, webReference);
                    PostResult = IMKeyDeliverySuccess.Item1;

                    // Entries from a failed post are logged here, so they can clear Result and add
                    // to returnMessage before the next attempt.
                    LoggingCol(IMKeyDeliverySuccess.Item2);


                    innerRetries -= 1;


                    if (PostResult == false) System.Threading.Thread.Sleep(30000);
                }


                // Logged after the post, so this summary is not in the posted report. True is
                // shown as SUCCESS and False as FAILED.
                Logging("COMPLETE!", "Overall result = " + Result.ToString().Replace("True", "SUCCESS").Replace("False", "FAILED check log"), true, false);


                // Set unconditionally, then replaced below when any step failed.
                Text = Application.ProductName + " - Update completed successfully!";


                if (Result == false)
                {
                    // errorMessages holds every failed entry written by the append branch of
                    // Logging, each after a dashed separator.
                    Logging("ERRORS listed above are as follows", errorMessages, true, false);
                    //Change the title text so it is visible
                    Text = "LANDERIO - Update completed with ERRORS!";
                }

            }
            catch (Exception ex)
            {
                // Any exception while posting is logged, then ends the app at once, even with showUI set.
                Logging("IMKeyDelivery", ex.Message, false, false);
                Application.Exit();
                this.Close();
            }

        }



















        //Message and log
        private void Logging(string eventStr, string messageStr, bool success, bool returnToDash)
        {

            //Log message to textBoxDetails
            textBoxDetails.Text = textBoxDetails.Text + System.DateTime.Now + " - " + eventStr + ": " + messageStr + Environment.NewLine;
            // Move the caret to the end so the newest line stays in view. Refresh repaints now
            // because Load keeps the UI thread busy until the run ends.
            textBoxDetails.SelectionStart = textBoxDetails.TextLength;
            textBoxDetails.ScrollToCaret();
            this.Refresh();

            //Add this block to try/catch to overcome this issue: https://stackoverflow.com/questions/72293648/the-process-cannot-access-the-file-because-it-is-being-used-by-another-process
            try
            {
                //Log message to CalneLia.log file
                if (System.IO.File.Exists(Application.StartupPath + "\\CalneLia.log") == false)
                {

                    // A new file gets a "Log started" header, then this entry written plainly.
                    using (System.IO.StreamWriter LogFile = System.IO.File.CreateText(Application.StartupPath + "\\CalneLia.log"))
                    {
                        LogFile.WriteLine(System.DateTime.Now + " - Log started");
                        LogFile.WriteLine(System.DateTime.Now + " - " + eventStr + ": " + messageStr);
                    }
                }
                else
                {
                    using (System.IO.StreamWriter LogFile = System.IO.File.AppendText(Application.StartupPath + "\\CalneLia.log"))
                    {
                        if (success)
                        {
                            LogFile.WriteLine(System.DateTime.Now + " - " + eventStr + ": " + messageStr);
                        }
                        else
                        {
                            // Failures are marked in the file and collected for the final error
                            // summary.
                            LogFile.WriteLine(System.DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr);
                            errorMessages = errorMessages + Environment.NewLine + "-------------------------------------" + System.DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr;
                        }
                    }
                }
            }
            catch
            {
                //debug messages should not interupt the app
            }

            //Add message string to returnMessage for the IM_Key script to write to the database
            if (returnToDash)
            {
                //Trim string to a maximum length for the important messages
                if (messageStr.Length > 201)
                {
                    // A returnToDash message over 201 characters is cut to 200 plus "...", so 250
                    // characters become 203. A 201-character message is kept whole. This happens
                    // after the file and window writes, so only the web report gets the shortened
                    // text.
                    messageStr = messageStr.Substring(0, 200) + "...";
                }

                // Each entry is added as "event: message | ".
                returnMessage = returnMessage + eventStr + ": " + messageStr + " | ";
                if (messageStr.Length > 3980)
                    messageStr = messageStr.Substring(0, 3980);
            }

            if (success == false)
            {
                // Result is cleared for any failure, whether or not the entry goes to the web
                // report.
                Result = false;
            }

        }

        //Collection only
        private void LoggingCol(Common.LoggingObjCollection loggingCol)
        {
            // Entries are replayed in order, each through Logging.
            foreach (Common.LoggingObj log in loggingCol)
            {
                Logging(log.EventStr, log.MessageStr, log.Success, log.ReturnToDash);
                this.Refresh();
            }
        }
    }
}
