/*
 * Defines the stop command, which stops the application tied to a launch configuration. Apart from
 * its help text, all behaviour is inherited from AppCommands, chosen by the stop command type.
 */
using bmLiveSync.Model;
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading;

namespace bmLiveSync
{
    public class Stop : AppCommands
    {
        /// <summary>
        /// Passing AppCommandType.stop is the only setup this class does.
        /// </summary>
        public Stop(ManualResetEvent allDone) : base(allDone, AppCommandType.stop)
        {
        }

        /// <summary>
        /// Returns usage information for the command.
        /// </summary>
        protected override string Usage()
        {
            // The help text documents the PROJECT_NAME argument and the -l option, which accepts a
            // configuration name, a file name or a project relative path.
            return @"bl stop

NAME:
   stop – stops the application associated with a launch configuration

ALIAS:
   sp

USAGE:
   bl stop [PROJECT_NAME]  [-l LAUNCHCONFIGURATION]

EXAMPLE:
   bl stop  (If current directory is a sync target uses the associated project,
            otherwise exits with an error)
            (If no launch configurations, then exists with an error)
            (If 1 launch configuration, then stops it)
            (If more than 1 launch configuration then prompts which to stop)
   bl stop myproject –l ""mylaunchconfig""
   bl stop  –l ""launchConfigurations/mylaunchconfig.launch"" (if current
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
";
        }
    }
}
