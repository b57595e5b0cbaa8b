using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace bl.Tests
{
    /// <summary>
    /// Runs the built bl as a user does, each test with its own application-data folder.
    /// </summary>
    public static class Bl
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// The test binaries sit in bin/&lt;configuration&gt;/net10.0/, so the name of that
        /// folder's parent, such as Debug, is used to find bl.dll and BlStandIn.dll built in the
        /// same configuration.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        public static readonly string Dll = Path.Combine(Root, "bliveCLI", "bin", Configuration, "net10.0", "bl.dll");
        public static readonly string StandInDll = Path.Combine(Root, "stubs", "bin", Configuration, "net10.0", "BlStandIn.dll");

        /// <summary>
        /// Walks up from the test binaries' folder to the one holding bl.sln; the trailing
        /// separator is stripped before each step because Path.GetDirectoryName of a path ending in
        /// a separator returns that same folder.
        /// </summary>
        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "bl.sln")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }

        public static string NewFolder(string name = "")
        {
            // The first eight hex digits of a new GUID make the folder name distinct per call; a
            // non-empty name adds a subfolder, as StandIn does for its storage.
            string dir = Path.Combine(Path.GetTempPath(), "bltest-" + Guid.NewGuid().ToString("N").Substring(0, 8), name);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Runs bl as root without the right to pass over a file's or folder's modes, as a user would.
        /// </summary>
        public static readonly string[] Unprivileged = { "setpriv", "--bounding-set", "-dac_override,-dac_read_search" };

        /// <summary>
        /// bl with the given standard input; returns its exit code and what it printed.
        /// </summary>
        public static (int code, string output) Run(string home, string cwd, string input, params string[] args)
        {
            return Run(new string[0], home, cwd, input, args);
        }

        public static (int code, string output) Run(string[] launcher, string home, string cwd, string input, params string[] args)
        {
            // Launcher words come first, so for example setpriv runs dotnet, which runs bl.dll
            // with the given arguments.
            string[] command = launcher.Concat(new[] { "dotnet", Dll }).Concat(args).ToArray();
            // With no cwd, bl runs in the home folder.
            var info = new ProcessStartInfo(command[0]) { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = cwd ?? home };
            // ArgumentList passes each entry as one argument, with no shell quoting.
            foreach (string arg in command.Skip(1))
            {
                info.ArgumentList.Add(arg);
            }
            // bl's state goes under this folder; the tests look for it in home/blive.
            info.Environment["XDG_CONFIG_HOME"] = home;
            // The stubs folder comes first on PATH, so programs bl launches, such as xdg-open, are
            // found there first.
            info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            using Process process = Process.Start(info);
            // Reading starts before any input is written, so a large output cannot fill the pipe
            // and block bl while the test writes or waits.
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardInput.Write(input ?? "");
            // Closing standard input gives any unanswered prompt end of input instead of leaving
            // bl waiting.
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(60000), "bl did not end: " + string.Join(" ", args));
            // Carriage returns are removed so expectations can be written with plain \n.
            return (process.ExitCode, output.Result.Replace("\r", ""));
        }

        /// <summary>
        /// Logs in to the stand-in at the prompts, as a user types it.
        /// </summary>
        public static string Login(string home, string user, string password)
        {
            // The first prompt gets localhost and the second the password, each ended by a
            // newline.
            return Run(home, null, "localhost\n" + password + "\n", "login", user).output;
        }
    }

    /// <summary>
    /// bl in a pseudo-terminal (through script), for sync, which reads single keys.
    /// </summary>
    public sealed class Terminal : IDisposable
    {
        readonly Process process;
        readonly StringBuilder screen = new StringBuilder();

        public Terminal(string home, string cwd, params string[] args)
        {
            // Each argument is wrapped in single quotes for the shell that script -c starts.
            string command = "dotnet '" + Bl.Dll + "'";
            foreach (string arg in args)
            {
                command += " '" + arg + "'";
            }
            // script -q stays quiet, -f flushes each write, -e returns the child's exit code and
            // -c runs the command; writing the typescript to /dev/null keeps no file.
            var info = new ProcessStartInfo("script", "-qfec \"" + command + "\" /dev/null") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = cwd };
            info.Environment["XDG_CONFIG_HOME"] = home;
            process = Process.Start(info);
            // A background thread copies output one character at a time into screen, so Screen
            // shows partial lines such as prompts that lack a newline; it locks the same object
            // Screen reads under.
            new Thread(() =>
            {
                int c;
                while ((c = process.StandardOutput.Read()) >= 0)
                {
                    lock (screen)
                    {
                        screen.Append((char)c);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public string Screen
        {
            get { lock (screen) { return screen.ToString().Replace("\r", ""); } }
        }

        public void WaitFor(string text, int seconds = 40)
        {
            // Polls Screen until the text appears, and on timeout fails with the screen so far.
            Wait(() => Screen.Contains(text), seconds, "\"" + text + "\" in:\n" + Screen);
        }

        public void Send(string keys)
        {
            // Flush sends the keys at once, since bl reads single keys.
            process.StandardInput.Write(keys);
            process.StandardInput.Flush();
        }

        /// <summary>
        /// Waits for bl to end by itself (or after 'q').
        /// </summary>
        public string Exit(int seconds = 40)
        {
            // After the exit, a short pause lets the reader thread take in the last output before
            // the screen is returned.
            Assert.True(process.WaitForExit(seconds * 1000), "sync did not end:\n" + Screen);
            Thread.Sleep(200);
            return Screen;
        }

        /// <summary>
        /// Checks the condition every 200 ms and fails once the deadline has passed while it is
        /// still false; StandIn and SyncTests also wait through this.
        /// </summary>
        public static void Wait(Func<bool> condition, int seconds, string what)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out waiting for " + what);
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            // Kills the whole process tree, script and the bl under it, if the test left it
            // running.
            if (!process.HasExited)
            {
                process.Kill(true);
            }
        }
    }

    /// <summary>
    /// Starts the stand-in server on a storage folder of its own, and stops it after the tests.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Projects live at Storage/user/name, the layout Project writes.
        /// </summary>
        public readonly string Storage = Bl.NewFolder("storage");
        readonly Process process;

        public StandIn()
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Bl.StandInDll);
            info.ArgumentList.Add(Storage);
            process = Process.Start(info);
            // Lines are read asynchronously and discarded, so the server does not block on a full
            // output pipe.
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            // Polls for up to 60 seconds for a TCP connection to port 443, failing at once if the
            // server process has already exited.
            Terminal.Wait(() =>
            {
                Assert.False(process.HasExited, "The stand-in server did not start (is port 443 taken?)");
                try
                {
                    using var client = new TcpClient("127.0.0.1", 443);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, 60, "the stand-in server");
        }

        /// <summary>
        /// Makes a project of that user with the given files ("path", "contents" pairs).
        /// </summary>
        public string Project(string user, string name, params string[] files)
        {
            string dir = Path.Combine(Storage, user, name);
            Directory.CreateDirectory(dir);
            // files alternates path and contents; a path may include folders, such as
            // locked/d.txt, which are created first.
            for (int i = 0; i < files.Length; i += 2)
            {
                string file = Path.Combine(dir, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, files[i + 1]);
            }
            return dir;
        }

        /// <summary>
        /// A new folder synced with that project of alice's (bl sync, then 'q').
        /// </summary>
        public string Synced(string home, string project)
        {
            string dir = Path.Combine(Bl.NewFolder(), "Work" + project);
            // Syncs from home with the project named as 'user | project' and the target given by
            // -d; once Press 'q' shows, the files are already on disk, as SyncTests checks.
            using (var sync = new Terminal(home, home, "sync", "alice | " + project, "-d", dir))
            {
                sync.WaitFor("Press 'q'");
                sync.Send("q");
                sync.Exit();
            }
            return dir;
        }

        public void Dispose()
        {
            // Kills the server's process tree and waits for it to end.
            process.Kill(true);
            process.WaitForExit();
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn> { }
}
