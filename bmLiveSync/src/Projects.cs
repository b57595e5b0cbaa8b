/*
 * Implements the projects command, which fetches the user's projects from the project service and
 * prints their names in alphabetical order. Execute starts DoListProjects, which stores the
 * response in a field, logs a metrics event and sets the shared completion event. HandleResults
 * then reads that field and prints the list, or returns false when the fetch left it null.
 */
using bmLiveSync.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace bmLiveSync
{
    public class Projects : Command
    {
        private JazzHubProjects jazzHubProjects;

        public Projects(ManualResetEvent allDone) : base(allDone) { }

        /// <summary>
        /// Returns usage information for the command.
        /// </summary>
        protected override String Usage()
        {
            return @"bl projects

NAME:
   projects – List all of your projects that are available for synchronizing

ALIAS:
   p

USAGE:
   bl projects
";
        }

        protected override void Execute()
        {
            this.DoListProjects();
        }

        /// <summary>
        /// This is async void, so Execute returns at the first await, and callers learn of
        /// completion only through allDone.
        /// </summary>
        public async void DoListProjects()
        {
            Console.Write("Listing...");

            // See http://wiki.eclipse.org/Orion/Server_API/User_API
            jazzHubProjects = await Get<JazzHubProjects>(
                    "manage/service/com.ibm.team.jazzhub.common.service.IProjectService/projectsForUser",
                    "",
                    new Dictionary<string, string>
                    {   {"Orion-Version", "1"}
                    });

            if (jazzHubProjects == null)
            {
                Console.WriteLine("\nFailed: Unable to retrieve projects.");
            }
            else
            {
                Console.WriteLine(" succeeded.");
            }

            await LogMetricsEvent(METRICS_ACTIONS.projects, null);
            // Set after the metrics call, so a waiter finds jazzHubProjects already assigned or
            // left null.
            this.allDone.Set();
        }

        protected override bool HandleResults()
        {
            // deserialize and display results
            base.HandleResults();

            if (jazzHubProjects == null)
            {
                // Nothing to handle
                return false;
            }
            else
            {
                Console.WriteLine("Projects available for synchronzing:\n");   
                // Sorted by name with LINQ, so the order the service returned is not kept.
                foreach (JazzHubProject project in jazzHubProjects.projects.OrderBy(p => p.name))
                {   // See http://wiki.eclipse.org/Orion/Server_API/Project_API.
                    Console.WriteLine("    " + project.name);
                }
            }

            return true;
        }
    }
}
