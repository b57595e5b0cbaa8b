/*
 * Dispatches a command-line call to one of several command objects. The constructor builds a table
 * that maps each full command name and its short alias to a command instance. Main lowercases the
 * first argument, looks it up, and passes the remaining arguments to that command's Run. Missing
 * or unknown commands print the usage text instead. All commands receive the same static reset
 * event.
 */
using bmLiveSync;
using System;
using System.Collections.Generic;
using System.Threading;

namespace bliveCLI {
    class Program {
        /// <summary>
        /// Created unsignaled and handed to every command instance. Nothing in this file sets it or
        /// waits on it.
        /// </summary>
        public static ManualResetEvent allDone = new ManualResetEvent(false);
        private Dictionary<string, Command> bliveCommands { get; set; }

        static int Main(string[] args) {
            Program p = new Program();
            // With no arguments the program prints usage and returns exit code 1. An unrecognized
            // command also prints usage, but falls through to return 0.
            if (args.Length == 0) {
                p.printUsage();
                return 1;
            }

            // Lowercasing makes the lookup case-insensitive, so "Login" and "L" both reach the
            // login command. This relies on every key in the table being lowercase.
            string command = args[0].ToLower();
            if (p.bliveCommands.ContainsKey(command)) {
                // Drops the command name, so "sync a b" hands Run the array ["a","b"]. A bare
                // command name yields an empty array.
                string[] commArgs = new string[args.Length - 1];
                Array.Copy(args, 1, commArgs, 0, commArgs.Length);
                p.bliveCommands[command].Run(commArgs);
            }
            else {
                p.printUsage();
            }
            return 0;
        }

        public Program() {
            initCommands();
        }

        private void initCommands() {
            bliveCommands = new Dictionary<string, Command>();

            // Each alias shares one instance with its full name, so both spellings reach the same
            // object. Dictionary.Add throws on a duplicate key, so a new alias must not repeat an
            // existing key.
            Login login = new Login(allDone);
            Logout logout = new Logout(allDone);
            Projects projects = new Projects(allDone);
            Sync sync = new Sync(allDone);
            Start start = new Start(allDone);
            Stop stop = new Stop(allDone);
            Status status = new Status(allDone);

            bliveCommands.Add("login", login);
            bliveCommands.Add("l", login);
            bliveCommands.Add("logout", logout);
            bliveCommands.Add("lo", logout);
            bliveCommands.Add("projects", projects);
            bliveCommands.Add("p", projects);
            bliveCommands.Add("sync", sync);
            bliveCommands.Add("s", sync);
            bliveCommands.Add("start", start);
            bliveCommands.Add("st", start);
            bliveCommands.Add("stop", stop);
            bliveCommands.Add("sp", stop);
            bliveCommands.Add("status", status);
            bliveCommands.Add("ss", status);
        }

        private void printUsage() {
            string usage = string.Format(
                "IBM Bluemix Live Sync CLI v{0}\n" +
                "Licensed Materials – Property of IBM Corp.\n" +
                "(C) Copyright 2015 IBM Corporation\n" +
                "\n" +
                "bl\n" +
                "\n" +
                "NAME:\n" +
                "   bl – IBM Bluemix Live Sync command tool\n" +
                "\n" +
                "USAGE:\n" +
                "   bl COMMAND [ARGUMENTS] [OPTIONS] [GLOBAL OPTIONS]\n" +
                "\n" +
                "COMMANDS:\n" +
                "   login, l        Login in to Bluemix\n" +
                "   logout, lo      Log user out\n" +
                "\n" +
                "   sync, s         Start synchronizing process between desktop and server\n" +
                "   projects, p     List all projects available for synchronizing\n" +
                "\n" +
                "   start, st       Start the app instance in Bluemix\n" +
                "   stop, sp        Stop the app instance in Bluemix\n" +
                "   status, ss      Query the status of the running app instance in Bluemix\n" +
                "\n" +
                "GLOBAL OPTIONS:\n" +
                "   --help,--h      Display help\n" +
                "   --verbose,--v   Enable verbose output\n" +
                "\n" +
                "To get specific usage details for a command use bl <command> --help.", Command.VERSION);
            Console.WriteLine(usage);
        }
    }
}
