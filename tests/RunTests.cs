/*
 * Drives complete update runs through the stubs/start bash script and checks its printed output.
 * The output holds the log, the recorded deliveries, the SQL statements and the function calls.
 * Each test starts one run, optionally with a single environment variable and command-line
 * switches. It then asserts on text fragments that mark success, release choice, refusal or
 * failure.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    //Whole update runs of BrivoLio.exe through stubs/start, as its user makes them; stubs/start prints CalneLia.log,
    //deliveries.txt, sqlserver.txt and the im1inps functions
    public class RunTests
    {
        /// <summary>
        /// BaseDirectory ends with a separator, and going up four levels from it reaches the
        /// repository top. GetFullPath keeps the trailing separator, so paths like stubs/start are
        /// appended directly.
        /// </summary>
        internal static readonly string Top = Path.GetFullPath(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../../../"));

        static string Start(string variable, string switches)
        {
            ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + Top + "stubs/start" + "\" " + switches) { UseShellExecute = false, RedirectStandardOutput = true };
            // The variable is given as NAME=VALUE and split on '='. Only the first two pieces are
            // used.
            if (variable != null) start.EnvironmentVariables[variable.Split('=')[0]] = variable.Split('=')[1];
            using (Process run = Process.Start(start))
            {
                // Standard output is read to the end before waiting. Waiting first could block
                // forever once the pipe buffer fills.
                string output = run.StandardOutput.ReadToEnd();
                // Allows the run up to 300000 ms, five minutes.
                Assert.True(run.WaitForExit(300000));
                return output;
            }
        }

        [Fact]
        public void HiddenRunUpdatesEverythingAndReports()
        {
            // A plain run with no switches must report overall success, a true delivery record and
            // the Live release.
            string output = Start(null, "");
            Assert.Contains("Overall result = SUCCESS", output);
            Assert.Contains("A12345\t28\t1.0.0.0 - IM LANDERIO update\ttrue\tNatCode: A12345 | ", output);
            Assert.Contains(" END.", output);
            Assert.Contains("SQL Login: Connected to localhost,14330 as sa", output);
            Assert.Contains("EXEC Evmeria_SourceManager_Configuration @NatCode = N'A12345'", output);
            Assert.Contains("[@Version=1.0.0.0, @Release=Live]", output);
            Assert.Contains("im1inps | set_lastloaded", output);
        }

        [Fact]
        public void QATeamRunUsesTheTestRelease()
        {
            // The /qateam switch must switch the run to the Test release and its 15 run duration.
            string output = Start(null, "/qateam");
            Assert.Contains("Version: Test release 1.0.0.0", output);
            Assert.Contains("@RunDuration=15]", output);
            Assert.Contains("[@Version=1.0.0.0, @Release=Test]", output);
        }

        [Fact]
        public void OtherClinicalSystemIsRefusedButServicesStart()
        {
            // With clinical system ID 5, the update is refused but services still end up running.
            // The delivery is recorded as false, and no LoaderType2 work appears.
            string output = Start("CLINSYSID=5", "");
            Assert.Contains("ERROR: System is unknown (ID 5) - cannot run the IM1 LANDERIO update", output);
            Assert.Contains("EvmeriaRegulator: final status Running", output);
            Assert.Contains("A12345\t5\t1.0.0.0 - IM LANDERIO update\tfalse\t", output);
            Assert.DoesNotContain("LoaderType2", output);
        }

        [Fact]
        public void MissingConfigIsReportedAsFailed()
        {
            // NOCONFIG=1 leaves the run without config, which must be reported as an empty root
            // and an overall failure.
            string output = Start("NOCONFIG=1", "");
            Assert.Contains("No root elements were found in the config", output);
            Assert.Contains("Overall result = FAILED", output);
        }
    }
}
