/*
 * Holds a workspace string and a server string, marked serializable.
 */
using System;

namespace bmLiveSync.Model
{
    [Serializable]
    public class ServerInfo
    {
        public String Workspace { get; set; }
        public String Server { get; set; }
    };
}
