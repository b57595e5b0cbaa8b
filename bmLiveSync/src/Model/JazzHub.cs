/*
 * Shapes for project data: a holder for a single location, one project's name, repository and base
 * URL fields, and a project list with a per-user requests flag that is kept as a string.
 */
using System;
using System.Collections.Generic;

namespace bmLiveSync.Model
{
    class JazzHub
    {
        /// <summary>
        /// The URL where the project is on BlueMix
        /// </summary>
        public String Location { get; set; }

    }

    public class JazzHubProject {
        public string name { get; set; }
	    public string description { get; set; }
        public string projectName { get; set; }
        public string gitRepo { get; set; }
        public string ccmBaseUrl { get; set; }
        public string scmSelection { get; set; }
        public string itemId { get; set; }
    }

    public class JazzHubProjects {
	    public IList<JazzHubProject> projects { get; set; }
	    public string requestsEnabledForUser { get; set; }
    }
}
