/*
 * Defines the start command, which starts an application described by a launch configuration.
 * Apart from its help text, the class adds nothing to AppCommands; the start command type passed
 * to the base constructor is what sets it apart. The help text documents the PROJECT_NAME argument
 * and the -l, -m, --liveedit, --noliveedit, --restart and --view options. It also gives examples
 * of how the command picks a launch configuration when there are none, one, or several.
 */
using bmLiveSync.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Threading;

namespace bmLiveSync
{
    public class Start : AppCommands
    {
        /// <summary>
        /// The start command type is the only setting this class gives its base; Stop passes its
        /// own type the same way, and the constructor body stays empty.
        /// </summary>
        public Start(ManualResetEvent allDone) : base(allDone, AppCommandType.start) { }
        
        /// <summary>
        /// Returns usage information for the command.
        /// </summary>
        protected override string Usage()
        {
            // This is a verbatim string, so doubled quotes print as single quotes, and the line
            // breaks, tabs and indentation appear in the help output exactly as written here.
            return @"bl start

NAME:
   start – starts the application described by a launch configuration.
           The application will be launched in live edit mode by
           default if the application’s build pack supports live edit.
           Once started, the application, debug tools, and Bluemix
           dashboard manage URLs are displayed.

ALIAS:
   st

USAGE:
   bl start [PROJECT_NAME]  [-l LAUNCHCONFIGURATION]
            [-m MANIFEST_PATH] [--liveedit] [--noliveedit] [--restart] [--view]

EXAMPLE:
   bl start (If current directory is a sync target uses the associated project,
            otherwise exits with an error)
            (If no launch configurations, then same as –m ""manifest.yml"")
            (If 1 launch configuration, then starts it)
            (If more than 1 launch configuration then prompts which to start)
   bl start –m ""mymanifest.yml"" (use the specified manifest info to create
            a launch configuration by prompting for the remaining required
            information, and then starts the application described by the
            launchconfiguration).
   bl start myproject –l ""mylaunchconfig""
   bl start –l ""launchConfigurations/mylaunchconfig.launch"" (if current
            directory is a sync target uses the associated project, otherwise
            exits with an error)

ARGUMENTS:
   PROJECT_NAME   project name in the form ""alias | projectname"" or
                  just projectname, if the project is owned by the logged
                  in user.

OPTIONS:
   -l 		  Launch configuration name (""mylaunchconfig""),
                  filename (""mylaunchconfig.launch""), or project relative launch
                  config path (""launchConfigurations/mylaunchconfig.launch"")
   -m 		  project relative manifest path (e.g. ""manifest.yml"")
   --liveedit 	  starts the associated application in live edit mode or exits
                  with an error if the buildpack does not support live edit
   --noliveedit   starts the associated application in normal mode
   --view	  open browser on application
   --restart	  restarts an application already running in live edit mode
                  Without re-deploying it
";
        }
    }
}
