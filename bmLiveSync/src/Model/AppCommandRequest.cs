using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace bmLiveSync.Model
{
    /// <summary>
    /// Cloud host, org and space. Status serializes it into a key, so the property order affects
    /// that key.
    /// </summary>
    public class Target
    {
        public string Url { get; set; }
        public string Org { get; set; }
        public string Space { get; set; }
    }

    /// <summary>
    /// Common body for app commands, sent as json.
    /// </summary>
    public class AppCommandRequest
    {
        // The application name
        public string Name { get; set; }

        // The target host, org, and space
        public Target Target { get; set; }
    }

    /// <summary>
    /// Start adds where the content is, plus an optional manifest and instrumentation kept as raw
    /// json.
    /// </summary>
    public class StartAppRequest : AppCommandRequest
    {
        // The relative path (using unix path separators) in the content store
        public string ContentLocation { get; set; }

        // The app manifest, if any, to use for overriding Bluemix prefs
        public JObject Manifest { get; set; }

        // The app instrumentation, if any, to use for configuring the app as it starts
        public JObject Instrumentation { get; set; }

        // The name of the packager to use
        public string Packager { get; set; }
    }

    /// <summary>
    /// Stop request; State carries the requested state.
    /// </summary>
    public class StopAppRequest : AppCommandRequest
    {
        // The state of the app (either Starting or Stopped)
        public string State { get; set; }
    }
}
