/*
 * Exercises the Common helpers one at a time against files created under a scratch folder, so
 * their fixed Windows-style paths land in real directories. Several cases share that folder and
 * the TestService state, and they depend on running one after another. StandInTests additionally
 * launches the StandIns process before each test, and its cases talk to that process over local
 * HTTP and SQL ports.
 */
using CalneLia_Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    //Run in a scratch folder with MONO_IOMAP=all (tests/run), so the code's C:\ paths resolve below it
    public class CommonTests
    {
        /// <summary>
        /// Install root with a trailing slash, so relative paths are appended directly in the ADC
        /// test.
        /// </summary>
        const string EDT = "C:/Program Files (x86)/Apollosoft/EDT/";

        [Fact]
        public void CheckVersionPicksTheReleaseForThisBuildOnly()
        {
            XDocument config = XDocument.Parse("<EDT><Release type='Live'><Version>1.0.0.0</Version></Release><Release type='Test'><Version>2.0.0.0</Version></Release></EDT>");
            // The bool picks which release type is matched: false looks at Live, true looks at
            // Test.
            Assert.Equal("Live", Common.checkVersion("1.0.0.0", config, false).Item1);
            Assert.Equal("Test", Common.checkVersion("2.0.0.0", config, true).Item1);
            var skipped = Common.checkVersion("1.0.0.0", config, true);
            Assert.Equal("", skipped.Item1);
            Assert.Contains("must not update", skipped.Item2.Single().MessageStr);
        }

        [Fact]
        public void MissingConfigGivesNoRootAndAFailedEntry()
        {
            // An unknown product has no config to read; the result is an empty document with a
            // null Root, plus exactly one failed entry.
            var config = Common.readXMLconfig("NoSuchProduct", "EDT");
            Assert.Null(config.Item1.Root);
            Assert.False(config.Item2.Single().Success);
        }

        [Fact]
        public void PgHbaLineIsAddedOnce()
        {
            Directory.CreateDirectory("C:/Program Files/PostgreSQL/10/data");
            File.WriteAllText("C:/Program Files/PostgreSQL/10/data/pg_hba.conf", "local all all trust\n");
            // The first call appends the host line. The second call must detect that line and
            // append nothing, so the file ends up holding it exactly once.
            Common.updatePostgresqlConfV10();
            Assert.StartsWith("Already holds", Common.updatePostgresqlConfV10().Single().MessageStr);
            Assert.Single(File.ReadAllLines("C:/Program Files/PostgreSQL/10/data/pg_hba.conf"), l => l == "host all all 127.0.0.1/32 trust");
        }

        [Fact]
        public void ServiceStatusCheckPassesOnlyWhenStopped()
        {
            // The order matters: the status check fails while TestService runs, and passes only
            // after StopService.
            Assert.False(Common.checkServiceStatus("TestService", 0).Single().Success);
            Assert.True(Common.StopService("TestService", 0).Single().Success);
            Assert.True(Common.checkServiceStatus("TestService", 0).Single().Success);
        }

        [Fact]
        public void ADCUpdateCopiesStagedFilesOnly()
        {
            // Only the Live staging folder is created, so a Test run finds nothing staged and
            // reports that no update is required.
            Directory.CreateDirectory(EDT + "Updates/Live/EvmeriaDataCollection");
            Directory.CreateDirectory(EDT + "EvmeriaDataCollection");
            File.WriteAllText(EDT + "Updates/Live/EvmeriaDataCollection/adc.config", "new");
            File.WriteAllText(EDT + "EvmeriaDataCollection/adc.config", "old");
            Assert.Equal("updated 1 file(s) from Live", Common.evmeriaADC("Live")[0].MessageStr);
            Assert.Equal("new", File.ReadAllText(EDT + "EvmeriaDataCollection/adc.config"));
            Assert.Equal("no update required", Common.evmeriaADC("Test")[0].MessageStr);
        }

        [Fact]
        public void ProcedureTextCreatesOnlyWhenMissingThenAltersToItsBody()
        {
            // CREATE mode wraps the statement so it runs only if the procedure is absent; ALTER
            // mode returns the plain ALTER text.
            Assert.StartsWith("IF OBJECT_ID('Evmeria_LoaderConnectionDetails') IS NULL EXEC('CREATE PROCEDURE", Common.SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_LoaderConnectionDetails("CREATE"));
            Assert.Equal("ALTER PROCEDURE Evmeria_LoaderConnectionDetails AS SELECT LoaderType, ConnectionString FROM Evmeria_LoaderConnections", Common.SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_LoaderConnectionDetails("ALTER"));
            // An apostrophe in the code is doubled inside the N'' literal, so the EXEC text stays
            // well formed.
            Assert.EndsWith("@NatCode = N'O''Brien'", Common.SQL_IM1_RUN_PROCEDURE_Evmeria_SourceManager_Configuration("O'Brien"));
        }

        [Fact]
        public void FailedPostsAndMissingScriptsGiveFailedEntries()
        {
            // No listener is started on this port in this class, so the post fails and returns
            // false with one failed entry.
            var post = Common.IMKeyDeliverySuccess("A1", 28, "1.0.0.0", "report", true, "http://localhost:18099/IMKeyDelivery/Service.asmx");
            Assert.False(post.Item1);
            Assert.False(post.Item2.Single().Success);
            // A script path that does not exist gives one failed entry, with ReturnToDash set.
            var script = Common.runPostGresSQLFile("C:\\no\\such.sql", 28, null, 5440).Single();
            Assert.False(script.Success);
            Assert.True(script.ReturnToDash);
        }
    }

    //Needs the stand-ins of stubs/StandIns, started here
    public class StandInTests : System.IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own process, started in the
        /// constructor and killed in Dispose.
        /// </summary>
        readonly Process standIns;

        public StandInTests()
        {
            string top = RunTests.Top;
            standIns = Process.Start("mono", "\"" + top + "stubs/StandIns/bin/Debug/net48/StandIns.exe\" \"" + top + "src/LandeRioConfigurationScripts\" \"" + top + "stubs/sourceconfiguration.txt\"");
            // Polls up to 100 times, 100 ms apart (about ten seconds), until a delivery post
            // succeeds. If the process never becomes ready, the loop simply ends and the test's
            // own assertions fail.
            for (int i = 0; i < 100 && !Common.IMKeyDeliverySuccess("A1", 28, "1.0.0.0", "ready?", true, "http://localhost:18080/IMKeyDelivery/Service.asmx").Item1; i++) System.Threading.Thread.Sleep(100);
        }

        public void Dispose()
        {
            // Waiting for exit after Kill makes sure the process is gone before the next test's
            // constructor starts another one on the same ports.
            standIns.Kill();
            standIns.WaitForExit();
        }

        [Fact]
        public void ServerErrorsAndMissingDownloadsGiveFailedEntries()
        {
            // A severity-16 RAISERROR must come back as a failed entry whose message carries the
            // server's text.
            var error = Common.executeSQL("Data Source=localhost,14330;Initial Catalog=Evmeria;User ID=sa;Password=x", "RAISERROR('LoaderType2 is locked', 16, 1)", "Locked", 0).Single();
            Assert.False(error.Success);
            Assert.Contains("LoaderType2 is locked", error.MessageStr);
            XDocument config = XDocument.Parse("<EDT><Release type='Live'><Download url='http://localhost:18080/files/nothere.sql' file='nothere.sql'/></Release></EDT>");
            // A download URL that returns nothing yields a single failed entry.
            Assert.False(Common.downloadFiles(config, "live", "").Single().Success);
        }
    }
}
