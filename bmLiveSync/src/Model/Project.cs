using System;
using System.Linq;

namespace bmLiveSync.Model
{
    /// <summary>
    /// Represent json returned object from "POST https://{HOST}/prov/i/{PROVIDER_ID}/projects"
    /// This is a subset of all fields.
    /// </summary>
    public class Project
    {
        /// <summary>
        /// Only these two fields are read back from the service response; any other fields in the
        /// JSON are ignored on deserialization.
        /// </summary>
        public String Id { get; set; }
        public String Location { get; set; }
    }
}
