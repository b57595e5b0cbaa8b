using Newtonsoft.Json;

namespace bmLiveSync.Model
{
    /// <summary>
    /// POST data to create a project inside an existing org workspace.
    /// </summary>
    public class CloneProjectData
    {
        /// <summary>
        /// Empty base so either clone body can be passed where a CloneProjectData is expected.
        /// </summary>
        public CloneProjectData()
        {
        }
    }

    /// <summary>
    /// POST data to create a new workspace and corresponding project from ZIP
    /// or from a remote Git repository. http://wiki.eclipse.org/Orion/Server_API/Workspace_API#Create_a_new_workspace_and_corresponding_project_.28POST.29.
    /// </summary>
    public class JazzCloneProjectData : CloneProjectData
    {
        /// <summary>
        /// Parameter order is fixed by callers.
        /// </summary>
        public JazzCloneProjectData(bool Init,
                                string repositoryUrl,
                                string projectName,
                                string uuid,
                                string user,
                                bool deleteSource,
                                bool initProject,
                                bool initReadme)
        {
            this.Init = Init;
            this.repositoryUrl = repositoryUrl;
            this.projectName = projectName;
            this.uuid = uuid;
            this.user = user;
            this.deleteSource = deleteSource;
            this.initProject = initProject;
            this.initReadme = initReadme;
        }

        /// <summary>
        /// Initlialize project with starter template?
        /// </summary>
        public bool Init { get; set; }

        /// <summary>
        /// Lowercase property names serialize exactly as written and become the posted json keys.
        /// </summary>
        public string repositoryUrl { get; set; }
        public string projectName { get; set; }
        public string uuid { get; set; }
        public string user { get; set; }

        /// <summary>
        /// Whether our user has permission to remove the source project.
        /// </summary>
        public bool deleteSource { get; set; }

        /// <summary>
        /// Whether our user has permission to add a project.json and a deploy 
        /// directory.
        /// </summary>
        public bool initProject { get; set; }

        /// <summary>
        /// Whether our user has permission to add READ ME.
        /// </summary>
        public bool initReadme { get; set; }
    }
}
