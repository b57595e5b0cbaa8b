/*
 * Defines the clone payload: a Git flag, a project name, a repository URL and a nested project
 * description. The lowercase property names are serialized by Json.NET exactly as written. Only
 * the description's URL gets a different JSON key, through an attribute.
 */
using Newtonsoft.Json;
using System;

namespace bmLiveSync.Model
{
    /// <summary>
    /// Build project description object
    /// </summary>
    public class ProjectDescription
    {
        public ProjectDescription(String jazz_url, String name)
        {
            this.jazz_url = jazz_url;
            this.name = name;
        }

        public ProjectDescription()
        {

        }
        /// <summary>
        /// Json.NET reads and writes this property under the dotted key "jazzhub.url" instead of
        /// its C# name.
        /// </summary>
        [JsonProperty(PropertyName = "jazzhub.url")]
        public String jazz_url { get; set; }
        public String name { get; set; }
    }

    /// <summary>
    /// Build clone pattern of payload to specify what service are needed
    /// </summary>
    public class GitCloneProjectData : CloneProjectData
    {
        public GitCloneProjectData(bool cloneGit, String projectName, String repositoryUrl, ProjectDescription projectDescription)
        {
            this.cloneGit = cloneGit;
            this.projectName = projectName;
            this.repositoryUrl = repositoryUrl;
            this.projectDescription = projectDescription;
        }

        public bool cloneGit { get; set; }
        public String projectName { get; set; }
        public String repositoryUrl { get; set; }

        public ProjectDescription projectDescription { get; set; }
    }
}
