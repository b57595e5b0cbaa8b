/*
 * Checks bl's argument handling with no server: usage for a missing or unknown command,
 * per-command help reached by full names, aliases and mixed case, refusal of options a command
 * does not define, and logout with and without --clean. Each test makes its own home folder, so no
 * login or fixture is needed.
 */
using System.IO;
using Xunit;

namespace bl.Tests
{
    public class CliTests
    {
        [Fact]
        public void NoCommandOrAnUnknownOnePrintsTheUsage()
        {
            string home = Bl.NewFolder();
            // With no arguments bl prints the general usage and exits with 1, while an unknown
            // command prints the same usage but exits with 0.
            var (code, output) = Bl.Run(home, null, null);
            Assert.Equal(1, code);
            Assert.Contains("bl COMMAND [ARGUMENTS] [OPTIONS]", output);

            (code, output) = Bl.Run(home, null, null, "nosuch");
            Assert.Equal(0, code);
            Assert.Contains("bl COMMAND [ARGUMENTS] [OPTIONS]", output);
        }

        [Fact]
        public void HelpPrintsTheCommandsOwnUsage()
        {
            string home = Bl.NewFolder();
            // Each row is the typed command, a help option and the usage header expected first;
            // the rows mix long names, the aliases st, lo, p, sp and ss, upper-case LOGIN and the
            // short --h.
            string[][] cases =
            {
                new[] { "sync", "--help", "bl sync" }, new[] { "st", "--help", "bl start" }, new[] { "LOGIN", "--h", "bl login" },
                new[] { "lo", "--help", "bl logout" }, new[] { "p", "--h", "bl projects" }, new[] { "sp", "--help", "bl stop" },
                new[] { "ss", "--help", "bl status" }
            };
            foreach (string[] c in cases)
            {
                string output = Bl.Run(home, null, null, c[0], c[1]).output;
                // A command's help starts with its own header and leaves out the COMMANDS list of
                // the general usage.
                Assert.StartsWith(c[2] + "\n", output);
                Assert.DoesNotContain("COMMANDS:", output);
            }
        }

        [Fact]
        public void AnOptionTheCommandDoesNotDefinePrintsItsUsageAndDoesNothing()
        {
            string home = Bl.NewFolder();
            // Input is supplied, yet no Project Name prompt appears, so the unknown option stops
            // status before it asks anything.
            string output = Bl.Run(home, null, "proj\n", "status", "--bogus").output;
            Assert.StartsWith("bl status\n", output);
            Assert.DoesNotContain("Project Name", output);

            // -l belongs to start and stop, not to status.
            Assert.StartsWith("bl status\n", Bl.Run(home, null, "proj\n", "status", "-l", "x").output);
        }

        [Fact]
        public void LogoutRemovesTheCookiesAndCleanRemovesAllLocalStateOrSaysWhyNot()
        {
            string home = Bl.NewFolder();
            string blive = Path.Combine(home, "blive");
            Directory.CreateDirectory(blive);
            // An empty cookies array and a dirproj file make the folder look used; plain logout
            // must remove only the cookies.
            File.WriteAllText(Path.Combine(blive, "cookies"), "[]");
            File.WriteAllText(Path.Combine(blive, "dirproj"), "{}");

            Assert.Contains("Logging out... succeeded.", Bl.Run(home, null, null, "logout").output);
            Assert.False(File.Exists(Path.Combine(blive, "cookies")));
            Assert.True(File.Exists(Path.Combine(blive, "dirproj")));

            // A folder that cannot be removed is reported, and bl still ends.
            string locked = Path.Combine(blive, "locked");
            Directory.CreateDirectory(locked);
            File.WriteAllText(Path.Combine(locked, "f"), "");
            // Read and execute only, so the file inside cannot be deleted by a process without the
            // right to override modes.
            File.SetUnixFileMode(locked, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            // setpriv drops that right so the mode holds even when tests run as root; bl reports
            // the access error message and still exits with 0.
            var (code, output) = Bl.Run(Bl.Unprivileged, home, null, null, "lo", "--clean");
            Assert.Equal(0, code);
            Assert.Contains("Access to the path '" + Path.Combine(locked, "f") + "' is denied.", output);

            // Restoring write permission lets the second --clean remove the whole blive folder.
            File.SetUnixFileMode(locked, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Assert.Contains("Logging out... succeeded.", Bl.Run(home, null, null, "lo", "--clean").output);
            Assert.False(Directory.Exists(blive));
        }
    }
}
