using System;
using System.Threading.Tasks;

namespace bmLiveSync.Model
{
    /// <summary>
    /// Represent orionresult in json response.
    /// Part of response to {"GET", "PUT"} http://{SERVER}/file/{WORKSPACE_ID}/{PROJ_NAME}/{FILENAME}
    /// </summary>
    public class OrionResult<T>
    {
        /// <summary>
        /// Kept as a string, so compare it as text rather than as a number.
        /// </summary>
        public String HttpCode { get; set; }
        /// <summary>
        /// Typed payload; its shape is fixed by the caller's choice of T.
        /// </summary>
        public T JsonData { get; set; }
    }

    /// <summary>
    /// Represent Task response to {"POST", "DEL"} http://{SERVER}/file/{WORKSPACE_ID}/{PROJ_NAME}/{FILENAME}
    /// </summary>
    public class OrionTask<T>
    {
        /// <summary>
        /// Where the service reports this task can be followed.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Highest Orion orionresult in Object
        /// </summary>
        public OrionResult<T> Result { get; set; }

        /// <summary>
        /// Lower-case name so it binds to the JSON key as it stands.
        /// </summary>
        public String type { get; set; }
    }
}
