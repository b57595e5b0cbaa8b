using System.Net.Http;

namespace bmLiveSync.Model
{
    /// <summary>
    /// Session state for one user, filled in by login, workspace and version calls.
    /// </summary>
    public class JazzHubUser
    {
        public JazzHubUser(string username)
        {
            // An empty name leaves Username null rather than "". A null argument is stored as
            // given.
            if (username != "")
            {
                this.Username = username;
            }
        }

        public string Username { get; set; }

        /// <summary>
        /// The resulting login response
        /// </summary>
        public LoginResponse LoginResponse { get; set; }

        /// <summary>
        /// The resulting workspace response
        /// </summary>
        public WorkspaceResponse WorkspaceResponse { get; set; }

        /// <summary>
        /// The actual data in the response
        /// </summary>
        public Workspace Workspace { get; set; }

        /// <summary>
        /// The resulting http response
        /// </summary>
        public HttpResponseMessage HttpResponse { get; set; }

        /// <summary>
        /// The response to a version check
        /// </summary>
        public SyncVersionCheck SyncVersion { get; set; }
    }
}
