/*
 * Models a launch configuration and an app manifest for Json.NET. A LaunchConfig nests Params,
 * which nests DevMode. Both Params and DevMode carry free-form instrumentation. A ManifestResponse
 * wraps a Manifest whose applications list holds each app's command, host, domain and sizing
 * values as strings.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace bmLiveSync.Model
{
    public class DevMode
    {
        /// <summary>
        /// A JObject keeps the instrumentation JSON as an untyped tree, so objects with any set of
        /// keys are accepted.
        /// </summary>
        public JObject Instrumentation { get; set; }
        public bool On { get; set; }
        public string Packager { get; set; }
    }

    public class Params
    {
        public Target Target { get; set; }
        public string Name { get; set; }
        public DevMode DevMode { get; set; }
        public JObject Instrumentation { get; set; }
    }

    public class LaunchConfig
    {
        public String ServiceId { get; set; }
        public Params Params { get; set; }

        public String Path { get; set; }
        public String Type { get; set; }
    }

    public class Application
    {
        public String command { get; set; }
        public String disk_quota { get; set; }
        public String domain { get; set; }
        public String host { get; set; }
        public String instances { get; set; }
        public String memory { get; set; }
        public String name { get; set; }
        public String path { get; set; }
    }

    public class Manifest
    {
        public IList<Application> applications { get; set; }
    }

    public class ManifestResponse
    {
        public String Type { get; set; }
        public Manifest Contents { get; set; }
    }
    
}
