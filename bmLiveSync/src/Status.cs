/*
 * Implements the status command. It reads every launch configuration file in the local launch
 * configuration directory and keeps one per application name and target. For each of those it
 * prints the running status and logs a metrics event. When the directory does not exist, it prints
 * a message and makes no requests.
 */
using bmLiveSync.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace bmLiveSync
{
    public class Status : AppCommands
    {
        public Status(ManualResetEvent allDone) : base(allDone, AppCommandType.status) { }

        /// <summary>
        /// Returns usage information for the command.
        /// </summary>
        protected override string Usage()
        {
            return @"bl status

NAME:
   status – List the running status of all applications associated with launch
            configurations in ./lauchConfigurations directory

ALIAS:
   ss

USAGE:
   bl status [PROJECT_NAME]

EXAMPLE:
   bl status (if current directory is an existing sync target,
             uses associated project)
   bl status (if current directory is not an existing sync target,
             prompts for PROJECT_NAME)
   bl status myproject (equivalent to: bl status ""alias | myproject"" where alias
            is the Bluemix DevOps Services alias for the logged in IBM id.
   bl status ""my pro ject"" (use quotes for spaces)

ARGUMENTS:
   PROJECT_NAME    project name in the form ""alias | projectname"" or
                   just projectname, if the project is owned by the logged
                   in user.
";
        }

        protected override async Task Command() {
            string launchConfigPath = Path.Combine(localDir, LAUNCH_CONFIG_DIR);
            if (Directory.Exists(launchConfigPath)) {
                // Find all the .launch files in the directory and use PROJECT_NAME in parameter 
                string[] files = Directory.GetFiles(launchConfigPath, "*" + LAUNCH_EXT);
                // Maps a key made of application name and target to the first configuration read
                // with that key, in the order Directory.GetFiles returns the files.
                Dictionary<string, LaunchConfig> uniqueConfigs = new Dictionary<string, LaunchConfig>();
                foreach (string filename in files) {
                    LaunchConfig config = JsonConvert.DeserializeObject<LaunchConfig>(File.ReadAllText(filename));
                    Params prms = config.Params;
                    // The target is serialized as JSON so that configurations differing only in
                    // other settings collapse. For example, two files for app "web" with the same
                    // Url, Org and Space give one key, so its status is fetched once.
                    string configKey = prms.Name + JsonConvert.SerializeObject(prms.Target);
                    if (! uniqueConfigs.ContainsKey(configKey)) {
                        uniqueConfigs.Add(configKey, config);
                    }
                    // Don't report runs of same application.
                }
                
                foreach (string key in uniqueConfigs.Keys) {
                    LaunchConfig config = uniqueConfigs[key];
                    Params prms = config.Params;
                    // One metrics event is logged per distinct application, before its status
                    // request.
                    await LogMetricsEvent(METRICS_ACTIONS.status, null);
                    Console.WriteLine("Getting status for \"{0}\"...", prms.Name);
                    // A false result prints a failure line, and the loop goes on to the next
                    // application.
                    if (! await PrintStatus(prms.Name, prms.Target)) {
                        Console.WriteLine("FALIED");
                    }
                }
            } else {
                Console.WriteLine("No launch configurations.");
            }
        }
    }
}
