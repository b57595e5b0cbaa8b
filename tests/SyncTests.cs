/*
 * Runs bl sync end to end under a pseudo-terminal against the shared server, changing files
 * directly in the server's storage folder and in the local folder and waiting for the other side
 * to follow. It covers the live two-way sync, reconciliation of changes made while no sync ran,
 * conflicts and unreadable sides, the overwrite flags with their confirmation, and the guards that
 * stop sync when a .git folder, a whole project or a whole local folder is deleted. Each test logs
 * in under its own home folder, and waits poll for up to 40 seconds because changes arrive
 * asynchronously.
 */
using System.IO;
using Xunit;

namespace bl.Tests
{
    [Collection("stand-in")]
    public class SyncTests
    {
        readonly StandIn server;
        readonly string home = Bl.NewFolder();

        public SyncTests(StandIn server)
        {
            this.server = server;
            Bl.Login(home, "alice", "alice-pass");
        }

        /// <summary>
        /// Terminal's polling with this class's 40 second limit.
        /// </summary>
        static void WaitUntil(System.Func<bool> condition, string what)
        {
            Terminal.Wait(condition, 40, what);
        }

        /// <summary>
        /// bl sync with an overwrite flag, its question answered yes, running.
        /// </summary>
        Terminal Confirmed(string dir, string flag)
        {
            // Run from inside the synced folder, so no project argument is needed.
            var sync = new Terminal(home, dir, "sync", flag);
            sync.WaitFor("[Y or N]");
            // Answers the overwrite question yes, then waits until sync reports it is running.
            sync.Send("y\n");
            sync.WaitFor("Press 'q'");
            return sync;
        }

        [Fact]
        public void SyncDownloadsTheProjectThenCarriesChangesBothWaysUntilQ()
        {
            // Files are given as path and contents pairs; src/app.js creates a subfolder.
            string remote = server.Project("alice", "live", "readme.txt", "hello", "src/app.js", "1", "old.txt", "old");
            string dir = Path.Combine(Bl.NewFolder(), "Live");
            // The per-file lines awaited below come from this verbose run: > marks a local change
            // sent to the server, < a server change applied locally, and +, * and - an add, a
            // change and a delete.
            using (var sync = new Terminal(home, home, "sync", "alice | live", "-d", dir, "--verbose"))
            {
                sync.WaitFor("Press 'q'");
                Assert.Equal("1", File.ReadAllText(Path.Combine(dir, "src", "app.js")));

                File.WriteAllText(Path.Combine(dir, "local.txt"), "mine");
                Directory.CreateDirectory(Path.Combine(dir, "newdir"));
                File.Delete(Path.Combine(dir, "readme.txt"));
                // Local changes are checked by polling the server's storage, since when they
                // arrive is not known.
                WaitUntil(() => File.Exists(Path.Combine(remote, "local.txt")) && Directory.Exists(Path.Combine(remote, "newdir"))
                    && !File.Exists(Path.Combine(remote, "readme.txt")), "local changes on the server");
                Assert.Equal("mine", File.ReadAllText(Path.Combine(remote, "local.txt")));

                File.WriteAllText(Path.Combine(remote, "src", "app.js"), "2");
                File.WriteAllText(Path.Combine(remote, "src", "new.js"), "n");
                File.Delete(Path.Combine(remote, "old.txt"));
                // Both remote changes are waited for by their log lines before the local files are
                // read.
                sync.WaitFor("< - old.txt... OK");
                sync.WaitFor("< * src/app.js... OK");
                Assert.Equal("2", File.ReadAllText(Path.Combine(dir, "src", "app.js")));
                Assert.Equal("n", File.ReadAllText(Path.Combine(dir, "src", "new.js")));
                Assert.False(File.Exists(Path.Combine(dir, "old.txt")));
                // The upload line for local.txt printed earlier is still on the screen.
                Assert.Contains("> + local.txt... OK", sync.Screen);

                sync.Send("q");
                sync.Exit();
            }

            // From inside the folder the sync table names the project; Ctrl+C ends it like 'q'.
            using (var again = new Terminal(home, dir, "sync"))
            {
                again.WaitFor("Press 'q'");
                Assert.Contains("alice | live", again.Screen);
                again.Send("\u0003");
                again.Exit();
            }
        }

        [Fact]
        public void ChangesMadeWhileStoppedAreReconciledOrReportedAsAConflictOrAnUnreadableSide()
        {
            string remote = server.Project("alice", "recon", "a.txt", "a", "b.txt", "b", "c.txt", "c", "locked/d.txt", "d");
            string dir = server.Synced(home, "recon");

            // Each of a.txt, b.txt and c.txt gets a different change while no sync runs: a local
            // edit, a server edit and a local delete.
            File.WriteAllText(Path.Combine(dir, "a.txt"), "local a");
            File.WriteAllText(Path.Combine(remote, "b.txt"), "remote b");
            File.Delete(Path.Combine(dir, "c.txt"));
            using (var sync = new Terminal(home, dir, "sync"))
            {
                sync.WaitFor("Press 'q'");
                // By the time Press 'q' shows, reconciliation has sent the local edit, fetched the
                // server edit and applied the local delete on the server.
                Assert.Contains("Reconciling local/remote", sync.Screen);
                Assert.Equal("local a", File.ReadAllText(Path.Combine(remote, "a.txt")));
                Assert.Equal("remote b", File.ReadAllText(Path.Combine(dir, "b.txt")));
                Assert.False(File.Exists(Path.Combine(remote, "c.txt")));
                sync.Send("q");
                sync.Exit();
            }

            // A side that cannot be read stops the sync before anything is sent.
            string broken = Path.Combine(remote, "broken");
            // A dangling symlink in the server project makes its listing fail; sync reports it and
            // exits with 0, and the link is removed afterwards.
            File.CreateSymbolicLink(broken, Path.Combine(remote, "missing"));
            var (code, output) = Bl.Run(home, dir, null, "sync");
            Assert.Equal(0, code);
            Assert.Contains("Failed to list the files of \"alice | recon\".", output);
            File.Delete(broken);

            // A local folder with no permissions, read without the right to override modes, makes
            // the local side fail; the server's locked/d.txt remains, so nothing was deleted
            // there.
            File.SetUnixFileMode(Path.Combine(dir, "locked"), UnixFileMode.None);
            Assert.Contains("Failed to read \"" + dir + "\".", Bl.Run(Bl.Unprivileged, home, dir, null, "sync").output);
            Assert.True(File.Exists(Path.Combine(remote, "locked", "d.txt")));

            File.WriteAllText(Path.Combine(dir, "a.txt"), "L2");
            File.WriteAllText(Path.Combine(remote, "a.txt"), "R2");
            // Both sides changed a.txt since the last sync, so sync lists it as a conflict and
            // ends by itself; Exit waits for that, and neither copy is changed.
            using (var conflict = new Terminal(home, dir, "sync"))
            {
                Assert.Contains("The following files are in conflict:\n\n    a.txt\n", conflict.Exit());
            }
            Assert.Equal("L2", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.Equal("R2", File.ReadAllText(Path.Combine(remote, "a.txt")));
        }

        [Fact]
        public void TheOverwriteFlagsAskFirstThenReplaceOneSideWithTheOther()
        {
            string remote = server.Project("alice", "over", "a.txt", "remote");
            string dir = server.Synced(home, "over");
            File.WriteAllText(Path.Combine(dir, "a.txt"), "local");
            File.WriteAllText(Path.Combine(remote, "r.txt"), "r");

            // Both overwrite flags together are refused.
            Assert.Contains("You can only specify one overwrite flag at a time.",
                Bl.Run(home, dir, null, "sync", "--overwritelocal", "--overwriteremote").output);
            // Answering N to the confirmation leaves both sides as they were.
            Assert.Contains("Do you want to continue? [Y or N]", Bl.Run(home, dir, "N\n", "sync", "--overwritelocal").output);
            Assert.Equal("local", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.Equal("remote", File.ReadAllText(Path.Combine(remote, "a.txt")));

            // --overwritelocal replaces the local contents with the server's, so a.txt reads
            // remote and r.txt appears.
            using (var sync = Confirmed(dir, "--overwritelocal"))
            {
                Assert.Equal("remote", File.ReadAllText(Path.Combine(dir, "a.txt")));
                Assert.True(File.Exists(Path.Combine(dir, "r.txt")));
                sync.Send("q");
                sync.Exit();
            }

            // The local a.txt is edited and r.txt removed, so --overwriteremote shows both a
            // replaced file and a deletion on the server.
            File.WriteAllText(Path.Combine(dir, "a.txt"), "local again");
            File.Delete(Path.Combine(dir, "r.txt"));
            using (var sync = Confirmed(dir, "--overwriteremote"))
            {
                Assert.Equal("local again", File.ReadAllText(Path.Combine(remote, "a.txt")));
                Assert.False(File.Exists(Path.Combine(remote, "r.txt")));
                sync.Send("q");
                sync.Exit();
            }

            // A local folder that cannot be read is not sent.
            Directory.CreateDirectory(Path.Combine(dir, "locked"));
            File.SetUnixFileMode(Path.Combine(dir, "locked"), UnixFileMode.None);
            // y answers the question, then zipping the local folder fails on the unreadable folder
            // and the failure is reported.
            Assert.Contains("Failed to zip \"" + dir + "\".", Bl.Run(Bl.Unprivileged, home, dir, "y\n", "sync", "--overwriteremote").output);
        }

        [Fact]
        public void DeletingAGuardedFolderOrEverythingStopsTheSync()
        {
            // .git/HEAD gives the project a .git folder for the guard to watch.
            string remote = server.Project("alice", "guard", ".git/HEAD", "ref", "a.txt", "a");
            string dir = server.Synced(home, "guard");
            using (var sync = new Terminal(home, dir, "sync"))
            {
                sync.WaitFor("Press 'q'");
                // Deleting the local .git folder during sync stops it with this reason, and the
                // server's copy survives.
                Directory.Delete(Path.Combine(dir, ".git"), true);
                Assert.Contains("Synchronization stopped due to: \".git/\" directory deletion.", sync.Exit());
            }
            Assert.True(File.Exists(Path.Combine(remote, ".git", "HEAD")));

            using (var sync = Confirmed(dir, "--overwritelocal"))
            {
                // Emptying the server project of both .git and a.txt stops sync as a whole-project
                // deletion, and the local a.txt survives.
                Directory.Delete(Path.Combine(remote, ".git"), true);
                File.Delete(Path.Combine(remote, "a.txt"));
                Assert.Contains("Synchronization stopped due to: entire project deletion.", sync.Exit());
            }
            Assert.True(File.Exists(Path.Combine(dir, "a.txt")));

            // A project with a single file: deleting that file locally empties the whole folder,
            // which also stops sync.
            server.Project("alice", "empty", "a.txt", "a");
            string emptied = server.Synced(home, "empty");
            using (var sync = new Terminal(home, emptied, "sync"))
            {
                sync.WaitFor("Press 'q'");
                File.Delete(Path.Combine(emptied, "a.txt"));
                Assert.Contains("Synchronization stopped due to: entire directory deletion.", sync.Exit());
            }
        }
    }
}
