using System;
using System.Collections.Generic;
using System.Linq;

namespace bmLiveSync.Model
{
    /// <summary>
    /// Represent json returned object from GET/PUT "https://{HOST}/prov/u/{USERNAME}"
    /// This is a subset of all fields.
    /// </summary>
    public class Workspace
    {
        /// <summary>
        /// Null when the response carries no children array, so check before iterating.
        /// </summary>
        public IList<FileMetadata> Children { get; set; }
        public String ChildrenLocation { get; set; }
        public Boolean Directory { get; set; }
        public String Id { get; set; }
        public String Location { get; set; }
        public String Name { get; set; }
        /// <summary>
        /// Null when the service returns no projects array; an empty workspace may also give an
        /// empty list.
        /// </summary>
        public IList<Project> Projects { get; set; }
        public String SearchLocation { get; set; }
    }

    /// <summary>
    /// Represent json returned object from GET/PUT "https://{HOST}/prov/u/{USERNAME}"
    /// This is a subset of all fields.
    /// </summary>
    public class WorkspaceResponse
    {
        /// <summary>
        /// Top-level user record; the actual workspaces are nested in Workspaces below.
        /// </summary>
        public String Id { get; set; }

        public String Name { get; set; }

        public String SearchLocation { get; set; }

        public String UserName { get; set; }

        public IList<Workspace> Workspaces { get; set; }
    }
}
