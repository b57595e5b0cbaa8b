/*
 * Drives the built bl's start, stop and status commands end to end against the shared server
 * fixture, checking both the printed text and the launch configuration files written into the
 * synced folder. The constructor logs in under a fresh home folder, and NodeProject creates a
 * server project and syncs it into a new local folder, so each test begins with a synced project
 * that has a manifest. Answers to bl's numbered prompts are fed as standard input, one line per
 * question, so the order of the newline-separated digits matters. Later commands in a test rely on
 * files that earlier ones left behind, so the steps inside each test run in sequence.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace bl.Tests
{
    /// <summary>
    /// Joins the collection that shares one server fixture, so the StandIn instance is injected
    /// here and these tests do not run in parallel with other classes in that collection.
    /// </summary>
    [Collection("stand-in")]
    public class AppTests
    {
        readonly StandIn server;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own application-data
        /// folder and logs in again.
        /// </summary>
        readonly string home = Bl.NewFolder();

        public AppTests(StandIn server)
        {
            this.server = server;
            // Logs in before any command that needs a session; the login output is not checked
            // here.
            Bl.Login(home, "alice", "alice-pass");
        }

        /// <summary>
        /// A synced node.js project whose manifest names the app; without package.json it has no live edit.
        /// </summary>
        string NodeProject(string name, bool node = true)
        {
            server.Project("alice", name, "manifest.yml", "applications:\n- name: " + name + "-app\n  host: " + name + "-host\n",
                node ? "package.json" : "README", "{}");
            // Syncs the project into a fresh local folder through a sync session ended with q, and
            // returns that folder.
            return server.Synced(home, name);
        }

        [Fact]
        public void StartMakesALaunchConfigurationFromTheChoicesThenStopAndStatusReportIt()
        {
            string dir = NodeProject("appjob");
            // The three newline-ended answers are read by start's prompts in order; the first
            // picks target 1, Local South, which the south host in the URL below reflects.
            string output = Bl.Run(home, dir, "1\n2\n1\n", "start").output;
            Assert.Contains("Creating launch configuration for manifest \"manifest.yml\".", output);
            Assert.Contains("Available Targets:\n\n    1: Local South\n    2: Local North", output);
            string config = File.ReadAllText(Path.Combine(dir, "launchConfigurations", "appjob-app.launch"));
            Assert.Contains("\"Org\": \"shared-org\"", config);
            Assert.Contains("\"Space\": \"prod\"", config);
            Assert.Contains("Application URL:\nhttps://appjob-host.south.localhost", output);
            Assert.Contains("State is \"running: live edit\"", output);

            // With a single launch configuration in the folder, stop and status run with no input.
            Assert.Contains("State is \"stopped\"", Bl.Run(home, dir, null, "stop").output);
            output = Bl.Run(home, dir, null, "status").output;
            Assert.Contains("Getting status for \"appjob-app\"...", output);
            Assert.Contains("State is \"stopped\"", output);

            // From a folder that is not synced, the project is asked for.
            output = Bl.Run(home, home, "appjob\n", "ss").output;
            // ss is the short form of status, so the same status line appears after the project
            // prompt.
            Assert.Contains("Project Name: ", output);
            Assert.Contains("Getting status for \"appjob-app\"...", output);
        }

        [Fact]
        public void TheLaunchConfigurationIsNamedByLOrChosenAmongSeveral()
        {
            string dir = NodeProject("lookup");
            // Before any start there is no launch file, so stop fails at once.
            Assert.Contains("ERROR: Could not find launch configuration.", Bl.Run(home, dir, null, "stop").output);
            // Creates lookup-app.launch, which is then copied so the folder holds two
            // configurations for the same app.
            Bl.Run(home, dir, "2\n1\n1\n", "start");
            string configs = Path.Combine(dir, "launchConfigurations");
            File.Copy(Path.Combine(configs, "lookup-app.launch"), Path.Combine(configs, "other.launch"));

            // A bare name, a file name with its extension and a path relative to the project
            // folder all resolve to the same file, which is reported by its full path.
            foreach (string l in new[] { "other", "other.launch", "launchConfigurations/other.launch" })
            {
                Assert.Contains("with launch configuration:\n\n    " + Path.Combine(configs, "other.launch") + "\n",
                    Bl.Run(home, dir, null, "stop", "-l", l).output);
            }

            // Without -l and with two files, stop lists them and reads a choice; answering 2 picks
            // whichever file bl numbers second.
            string output = Bl.Run(home, dir, "2\n", "stop").output;
            Assert.Contains("Available launch configurations:", output);
            // The listing order is bl's, so the second entry's name is read from the output rather
            // than assumed, and that file's full path is expected.
            string second = Regex.Match(output, "    2: (.*)\n").Groups[1].Value;
            Assert.Contains("with launch configuration:\n\n    " + Path.Combine(configs, second) + "\n", output);

            // Two configurations of one app: status reports it once.
            output = Bl.Run(home, dir, null, "status").output;
            // Both files name lookup-app, so status prints one status line; Assert.Single fails on
            // zero or on two matches.
            Assert.Single(Regex.Matches(output, "Getting status for"));
        }

        [Fact]
        public void TheLiveEditFlagsFollowThePlansAndRestartNeedsLiveEdit()
        {
            string dir = NodeProject("flags");
            // Passing both live edit flags at once is rejected with this message.
            Assert.Contains("You can only specify one live edit flag at a time.",
                Bl.Run(home, dir, "1\n1\n1\n", "start", "--liveedit", "--noliveedit").output);

            // --noliveedit starts the app in normal mode, after which --restart is refused because
            // restarting needs live edit mode.
            string output = Bl.Run(home, dir, null, "start", "--noliveedit").output;
            Assert.Contains("Live Edit Requested: No", output);
            Assert.Contains("State is \"running: normal\"", output);
            Assert.Contains("ERROR: Application is not in live edit mode.", Bl.Run(home, dir, null, "start", "--restart").output);

            // Switching to --liveedit puts the app in live edit, and only then does --restart
            // succeed and keep that state.
            Assert.Contains("State is \"running: live edit\"", Bl.Run(home, dir, null, "start", "--liveedit").output);
            output = Bl.Run(home, dir, null, "start", "--restart").output;
            Assert.Contains("Restarting \"flags-app\"...", output);
            Assert.Contains("State is \"running: live edit\"", output);
            // --view opens the app URL through xdg-open; Run puts the stubs folder first on PATH,
            // and the xdg-open found there prints this line.
            Assert.Contains("xdg-open stand-in: asked to open https://flags-host.south.localhost",
                Bl.Run(home, dir, null, "start", "--view").output);

            // Without package.json the project has no live edit, so --liveedit is refused before
            // anything starts.
            string plain = NodeProject("plain", false);
            output = Bl.Run(home, plain, "1\n1\n1\n", "start", "--liveedit").output;
            Assert.Contains("Application does not support live edit mode.", output);
            Assert.DoesNotContain("Starting...", output);
        }

        [Fact]
        public void WithoutLaunchConfigurationsStatusSaysSoAndAMissingManifestIsReported()
        {
            string dir = NodeProject("bare");
            // A freshly synced folder has no launch file yet.
            Assert.Contains("No launch configurations.", Bl.Run(home, dir, null, "status").output);
            Assert.Contains("ERROR: Could not find manifest \"nosuch.yml\".", Bl.Run(home, dir, null, "start", "-m", "nosuch.yml").output);
            // The failed start leaves launchConfigurations existing but empty; Directory.GetFiles
            // throws if the folder is absent, so this also checks that it exists.
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "launchConfigurations")));
        }
    }
}
