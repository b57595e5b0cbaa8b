/*
 * Runs the start, stop and status commands against a remote code server's /code/cfapi and
 * /code/bmapi endpoints for a project that has been synced to a local directory. Execute starts
 * DoCommand and blocks until it signals allDone. DoCommand loads the project and resolves its
 * local directory from the sync table, then calls Command. Command works out live mode, finds or
 * creates a launch configuration, and hands it to RunCommand, which sends a restart or a
 * start/stop request and then prints the app's status. The fields project, localDir, manifest and
 * liveMode are filled by earlier steps and read by later ones, so that order has to be kept.
 */
using bmLiveSync.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace bmLiveSync {
    /// <summary>
    /// Shared base for the app commands; the AppCommandType passed in decides which options exist
    /// and which request RunCommand builds.
    /// </summary>
    public abstract class AppCommands : Command {
        /// <summary>
        /// Directory under localDir that holds launch configurations; FindLaunchConfig also uses
        /// its length to strip paths for display.
        /// </summary>
        protected static string LAUNCH_CONFIG_DIR = "launchConfigurations";
        protected static string LAUNCH_EXT = ".launch";
        /// <summary>
        /// Default manifest name, used when neither the -m flag nor the launch configuration gives
        /// a path.
        /// </summary>
        private static string MANIFEST = "manifest.yml";

        /// <summary>
        /// Maps a lowercased local directory to a project id; it is loaded in Initialize and used
        /// both ways, by directory in CollectArgument and by id in DoCommand.
        /// </summary>
        protected Dictionary<string, string> syncTable;
        /// <summary>
        /// Full path of the project's synced directory, set in DoCommand before Command runs.
        /// </summary>
        protected string localDir;
        protected FileMetadata project;
        protected AppCommandType type;
        /// <summary>
        /// Set by FindLaunchConfig when it creates a new configuration, so that RunCommand does not
        /// fetch the manifest a second time.
        /// </summary>
        protected JObject manifest; // the loaded contents of the manifest file
        /// <summary>
        /// Computed by ComputeLiveMode before FindLaunchConfig runs, where it decides whether
        /// DevMode params are written; RunCommand may clear it when --noliveedit is given.
        /// </summary>
        private bool liveMode;
        private bool liveEdit; // when starting an app, if it's not working in live edit mode, fail (--liveedit flag)
        private bool noLiveEdit; // when starting an app, if it's working in live edit mode, fail (--noliveedit flag)

        public AppCommands(ManualResetEvent allDone, AppCommandType type) : base(allDone) {
            this.type = type;
        }

        /// <summary>Load the manifest file of the project</summary>
        /// <param name="manifestPath">Path to manifest _relative_ to the project location</param>
        public async Task<JObject> LoadManifest(string manifestPath) {
            // The request path is the project location with the manifest path appended, with
            // native separators turned into forward slashes; on Windows "sub\manifest.yml" becomes
            // "sub/manifest.yml". project must already be loaded.
            return await Get<JObject>("/code/cfapi/manifests"
                + project.Location + manifestPath.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                "Strict=true",
                new Dictionary<string, string> { { "CF-Version", "1" } });
        }

        public async Task<JObject> LoadAppState(String appUrl, Target target) {
            // The app is looked up by its URL, and the target is sent as URL-escaped JSON in the
            // query string.
            return await Get<JObject>("/code/bmapi/apps",
                "Url=" + Uri.EscapeDataString(appUrl) + "&Target=" + Uri.EscapeDataString(JsonConvert.SerializeObject(target)),
                new Dictionary<string, string> {});
        }

        public async Task<bool> LoadLiveEdit(String appUrl, Target target) {
            JObject status = await LoadAppState(appUrl, target);
            // A null response counts as not being in live edit.
            return status != null && (bool)status["live-edit"];
        }

        public async Task<JObject> ChangeAppState(string appUrl, Target target, string state) {
            ChangeAppState changeAppState = new ChangeAppState();
            changeAppState.Url = appUrl;
            changeAppState.Target = target;
            changeAppState.State = state;

            String jsonChangeAppState = JsonConvert.SerializeObject(changeAppState);

            // Sends the serialized state change as a PUT body; RunCommand passes "Stopped" and
            // then "Started".
            return await Put<JObject>("/code/bmapi/apps", "", new Dictionary<string, string>(), new StringContent(jsonChangeAppState));
        }

        public async Task<JObject> LoadStatus(string appName, Target target) {
            // Unlike LoadAppState, this looks the app up by name through the cfapi endpoint.
            return await Get<JObject>("/code/cfapi/apps",
                "Name=" + Uri.EscapeDataString(appName) + "&Target=" + Uri.EscapeDataString(JsonConvert.SerializeObject(target)),
                new Dictionary<string, string> { { "CF-Version", "1" } });
        }

        /// <summary>
        /// Returns true only when a status with a routes entry came back; it prints the app and
        /// tool URLs and a readable state, and may also open a browser.
        /// </summary>
        public async Task<bool> PrintStatus(string appName, Target target) {
            JObject status = await LoadStatus(appName, target);

            /* Print application status */
            if (status != null && status["routes"] != null) {
                string host = "";
                string domain = "";
                string guid = "";
                string state = "";
                JArray routes = (JArray)status["routes"];
                host = (String)routes[0]["host"];
                domain = (String)routes[0]["domain"]["name"];
                guid = (String)status["guid"];
                state = (String)status["state"];
                string appUrl = "https://" + host + "." + domain;

                Console.WriteLine("-------------------------------------------------------------------------------");
                Console.WriteLine("Application URL:\n" + appUrl + "\n");
                Console.WriteLine("Debug Tools:\n" + "https://" + host + "." + domain + "/bluemix-debug/manage\n");
                // The dashboard URL comes from the target URL with every "api" substring replaced
                // by "console".
                Console.WriteLine("Application Dashboard:\n" + target.Url.Replace("api", "console") + "/#/resources/appGuid=" + guid + "\n");

                /* print application status */
                JObject appState = null;
                string status_msg = "";
                // For STARTED apps with ENABLE_BLUEMIX_DEV_MODE set, the live state decides the
                // message: "start" means running in live edit or normal mode, a live edit app in
                // any other state shows "stopped: live edit" or its raw state, and anything else
                // is "not synchronized". STARTED apps without the flag are "running: normal".
                if ("STARTED".Equals(state)) {
                    if ((status["environment_json"] != null) && ((bool?)status["environment_json"]["ENABLE_BLUEMIX_DEV_MODE"]).GetValueOrDefault()) {
                        /* get application live edit mode */
                        appState = await LoadAppState(appUrl, target);
                        bool liveEdit = appState != null && ((bool?)appState["live-edit"]).GetValueOrDefault();
                        String liveState = appState != null ? (String)appState["state"] : "";
                        bool isStart = "start".Equals(liveState);
                        if (isStart) {
                            status_msg = "running: " + (liveEdit ? "live edit" : "normal");
                        }
                        else if (liveEdit) {
                            if (appState != null && "stop".Equals(liveState)) {
                                status_msg = "stopped: live edit";
                            }
                            else {
                                status_msg = liveState;
                            }
                        }
                        else {
                            status_msg = "not synchronized";
                        }
                    }
                    else {
                        status_msg = "running: normal";
                    }
                }
                else {
                    if ("STOPPED".Equals(state)) {
                        status_msg = "stopped";
                    }
                    else {
                        // States other than STARTED or STOPPED fall back to ShortMessage, then
                        // Message, then an empty string.
                        status_msg = (String)status["ShortMessage"];
                        if (status_msg == null) {
                            status_msg = (String)status["Message"];
                        }
                        if (status_msg == null) {
                            status_msg = "";
                        }
                    }
                }
                Console.WriteLine("State is \"" + status_msg + "\"");

                Console.WriteLine("-------------------------------------------------------------------------------");

                // The type check is evaluated first, and only start commands define the "view"
                // option, so the Options lookup is reached only when that key exists.
                if ((this.type == AppCommandType.start && "STARTED".Equals(state) && "true".Equals(this.Options["view"].Value))) {
                    try {
                        System.Console.WriteLine("Opening browser on " + appUrl);
                        // UseShellExecute makes the OS open the URL with its default handler; any
                        // failure to launch is ignored.
                        System.Diagnostics.Process.Start(new ProcessStartInfo(appUrl) { UseShellExecute = true });
                    }
                    catch (Exception) {
                        // Could not open browser
                    }
                }
                return true;
            }

            return false;
        }

        public async Task<CFPlansResponse> GetAppPlans() {
            // Plans for the project location; ComputeLiveMode scans them to decide live mode.
            return await Get<CFPlansResponse>("/code/cfapi/plans" + project.Location,
                "",
                new Dictionary<string, string> { { "CF-Version", "1" } });
        }

        public async Task<JArray> GetRegions() {
            return await Get<JArray>("/api/v1/bluemix_bridge/regions", "", new Dictionary<string, string>());
        }

        public async Task<JObject> GetOrgs(string name, string url, string manageUrl) {
            // Builds the target object from one region's name, API URL and console URL; the
            // response is read as an "Orgs" array whose entries each hold a "Spaces" array.
            JObject anOrg = new JObject();
            anOrg.Add("Name", name);
            anOrg.Add("Url", url);
            anOrg.Add("ManageUrl", manageUrl);

            return await Get<JObject>("/code/cfapi/orgs", "Target=" + Uri.EscapeDataString(JsonConvert.SerializeObject(anOrg)), new Dictionary<string, string> { { "CF-Version", "1" } });
        }

        protected override void Initialize() {
            base.Initialize();
            // CollectArgument and DoCommand both read this table.
            syncTable = Util.ReadDirProjTable();
        }

        protected override List<string> RequiredArgs() {
            // The single positional argument is the project, and CollectArgument can fill it from
            // the current directory.
            return new List<string>() { "Project Name" };
        }

        protected override Dictionary<string, Option> DefinedOptions() {
            Dictionary<string, Option> d = base.DefinedOptions();
            Option launchConfig = new Option("", false, "Launch Config");
            // Status commands get no -l option; start commands also get -m, --liveedit,
            // --noliveedit, --restart and --view.
            if (this.type != AppCommandType.status) {
                d.Add("l", launchConfig);
            }
            if (this.type == AppCommandType.start) {
                Option manifest = new Option("", false, "Manifest");
                Option liveEdit = new Option("", false, "Live Edit");
                Option noLiveEdit = new Option("", false, "No Live Edit");
                Option restart = new Option("", false, "Restart");
                Option view = new Option("", false, "View");
                d.Add("m", manifest);
                d.Add("liveedit", liveEdit);
                d.Add("noliveedit", noLiveEdit);
                d.Add("restart", restart);
                d.Add("view", view);
            }
            return d;
        }

        protected override string CollectArgument(int index) {
            // When the current directory, lowercased, is a synced directory, its project id is
            // returned without prompting; otherwise the base class collects the argument.
            if (index == 0) {
                string curDir = Directory.GetCurrentDirectory();
                string currentPath = curDir.ToLower();
                if (Directory.Exists(curDir) && syncTable.ContainsKey(currentPath)) {
                    return syncTable[currentPath];
                }
            }
            return base.CollectArgument(index);
        }

        /// <summary>
        /// Prints the options numbered from 1, keeps asking until it reads an integer in range, and
        /// returns the 0-based index; with three options an answer of "2" returns 1.
        /// </summary>
        private int PromptChoice(string msg, string name, IList<string> options) {
            Console.WriteLine(msg);
            for (int i = 0; i < options.Count; i++) {
                Console.WriteLine("    " + (i + 1) + ": " + options[i]);
            }
            Console.WriteLine();
            int result;
            do {
            } while (!int.TryParse(CollectOption(name, false), out result) || result < 1 || result > options.Count);
            Console.WriteLine();
            return result - 1;
        }

        /// <summary>
        /// Returns the full path of a launch configuration, or null. With no -l value it reuses or
        /// picks from the existing configs, or builds a new one for start commands; with a value it
        /// resolves that path.
        /// </summary>
        protected async Task<string> FindLaunchConfig(string launchPath) {
            string configFile;
            string launchConfigDir = Path.Combine(localDir, LAUNCH_CONFIG_DIR);
            if(launchPath.Equals("")) {
                // no launch config specified, find it or create one
                if (!Directory.Exists(launchConfigDir)) {
                    Directory.CreateDirectory(launchConfigDir);
                }
                // A -m flag makes the existing configs be ignored (an empty array), so a new
                // configuration is built for that manifest.
                string manifestFlag = type == AppCommandType.start ? Options["m"].Value : "";
                string[] configFiles = manifestFlag.Equals("") ? Directory.GetFiles(launchConfigDir, "*" + LAUNCH_EXT) : new string[]{};

                if(configFiles.Length == 1) {
                    // only one launch config file on folder, use it
                    return configFiles[0];
                } else if(configFiles.Length > 1) {
                    // multiple launch config files on folder, choose one
                    int choice = PromptChoice("Available launch configurations:\n", "Launch Config",
                        configFiles.Select(f => f.Substring(LAUNCH_CONFIG_DIR.Length + localDir.Length + 2)).ToList());
                    return configFiles[choice];
                }
                else { // no launch config files exist, create one
                    // Stop commands with no configuration fall through and return null.
                    if(type == AppCommandType.start) // only for "start" commands
                    {
                        string manifestPath = manifestFlag;
                        LaunchConfig newConfig = new LaunchConfig();
                        // Path keeps the raw flag value, which may be empty, before the default
                        // manifest name is filled in; RunCommand treats an empty Path as the
                        // default manifest.
                        newConfig.Path = manifestPath;
                        if (manifestPath.Equals("")) {
                            manifestPath = MANIFEST;
                        }
                        JObject result = await LoadManifest(manifestPath);
                        if (result == null) {
                            Console.WriteLine(string.Format("\nERROR: Could not find manifest \"{0}\".", manifestPath));
                            return null;
                        }
                        // Kept in the field so that RunCommand can use it without loading it
                        // again.
                        manifest = (JObject)result["Contents"];
                        Console.WriteLine(string.Format("Creating launch configuration for manifest \"{0}\".\n", manifestPath));

                        newConfig.ServiceId = "com.ibm.cloudoe.orion.client.deploy";
                        newConfig.Type = "Cloud Foundry";
                        Params newLaunchParams = newConfig.Params = new Params();

                        if (manifest != null) {
                            // The app name comes from the first application in the manifest and
                            // stays null if the manifest has no contents.
                            newLaunchParams.Name = (string)manifest.SelectToken("applications[0].name");
                        }

                        Target newLaunchTarget = newLaunchParams.Target = new Target();

                        /* Create devmode params */ 
                        if (liveMode) {
                            // Live mode configurations record the live edit packager and
                            // instrumentation that enables dev mode in the app's environment.
                            DevMode newDevMode = newLaunchParams.DevMode = new DevMode();
                            newDevMode.Packager = "com.ibm.perfectstorm.cloudoe.packager.LiveEditDeploymentPackager";

                            JObject instrm = newDevMode.Instrumentation = new JObject();
                            instrm.Add("command", "");
                            instrm.Add("memory", "256MB");
                            JObject new_env = new JObject();
                            new_env.Add("ENABLE_BLUEMIX_DEV_MODE", true);
                            instrm.Add("env", new_env);
                        }

                        /* Handle user REgion/Organization/Space target info*/
                        JArray regionsResult = await GetRegions();
                        if (regionsResult == null) {
                            Console.WriteLine("ERROR: Could not find logged user regions.");
                            return null;
                        }

                        // The chosen region's cf_api becomes the target URL, and the same region
                        // is used to look up the orgs.
                        int promptResponse = PromptChoice("Available Targets:\n", "Target", regionsResult.Select(r => (string)r["display_name"]).ToList());
                        newLaunchTarget.Url = (string)regionsResult[promptResponse]["cf_api"];

                        JObject orgNameResult = await GetOrgs((string)regionsResult[promptResponse]["display_name"], (string)regionsResult[promptResponse]["cf_api"], (string)regionsResult[promptResponse]["console_url"]);
                        if (orgNameResult == null) {
                            Console.WriteLine("ERROR: Could not find logged user organizations.");
                            return null;
                        }

                        int promptResponseOrgs = PromptChoice("Available Organizations:\n", "Organization", ((JArray)orgNameResult["Orgs"]).Select(o => (string)o["Name"]).ToList());

                        // The org and space are picked in turn, and only their names are stored in
                        // the target.
                        newLaunchTarget.Org = (string)orgNameResult["Orgs"][promptResponseOrgs]["Name"];

                        int promptResponseSpaces = PromptChoice("Available Spaces:\n", "Space", ((JArray)orgNameResult["Orgs"][promptResponseOrgs]["Spaces"]).Select(s => (string)s["Name"]).ToList());

                        newLaunchTarget.Space = (string)orgNameResult["Orgs"][promptResponseOrgs]["Spaces"][promptResponseSpaces]["Name"];

                        Console.WriteLine();

                        /* create launch config */
                        int ct = 1;
                        // Name clashes get a counter suffix; if "app.launch" exists the next tries
                        // are "app-1.launch", "app-2.launch", and so on.
                        configFile = Path.Combine(launchConfigDir, newLaunchParams.Name + LAUNCH_EXT);
                        while (File.Exists(configFile)) {
                            configFile = Path.Combine(launchConfigDir, newLaunchParams.Name + "-" + (ct++) + LAUNCH_EXT);
                        }
                        // Null properties are left out of the saved JSON.
                        File.WriteAllText(configFile, JsonConvert.SerializeObject(newConfig, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
                        return configFile;
                    }
                }
            } else {
                // check if path is absolute and points to a valid file
                configFile = Path.Combine(localDir, launchPath);
                if (File.Exists(configFile)) {
                    return configFile; 
                }

                // if not, construct path from working directory and relative path
                configFile = launchPath;
                // A bare name like "dev" resolves to localDir/launchConfigurations/dev.launch,
                // while a path that already starts with the directory name is taken relative to
                // localDir.
                if (!configFile.StartsWith(LAUNCH_CONFIG_DIR)) {
                    configFile = Path.Combine(launchConfigDir, configFile);
                } else {
                    configFile = Path.Combine(localDir, configFile);
                }
                // append launch extension if not present
                if (!configFile.EndsWith(LAUNCH_EXT)) {
                    configFile += LAUNCH_EXT;
                }

                if(File.Exists(configFile)) {
                    return configFile;
                }
            }
            return null;
        }

        protected override void Execute() {
           // DoCommand is async void, so this thread waits on allDone, which DoCommand sets on
           // each of its exit paths.
           DoCommand();
           allDone.WaitOne();
        }

        private async void DoCommand() {
            project = await LoadProjects();
            if (project == null) {
                allDone.Set();
                return;
            }
            // The sync table maps a lowercased local directory to a project id, so this is a
            // reverse lookup on the value. If no entry matches, FirstOrDefault yields a default
            // pair whose Key is null, and the null check below then reports the project as not set
            // up.
            localDir = Util.GetLongPathName(syncTable.FirstOrDefault(p => p.Value.Equals(project.Id)).Key); // full path in correct case for filesystem
            // The directory must still exist on disk; an entry for a deleted folder is reported as
            // not set up.
            if (localDir != null && Directory.Exists(localDir)) {
                await Command();
            }
            else {
                Console.WriteLine(string.Format("Project \"{0}\" has not been setup in this machine.\nPlease run the sync command first.", project.Name));
            }
            allDone.Set();
        }

        protected virtual async Task Command() {
            // liveMode has to be computed before FindLaunchConfig, because a newly created
            // configuration depends on it.
            string launchPath = this.Options["l"].Value;

            // Check whether we should run the app in live mode
            liveMode = await ComputeLiveMode();

            string launchConfigPath = await FindLaunchConfig(launchPath);
            if (launchConfigPath != null) {
                // The path from FindLaunchConfig is already rooted at localDir, so Path.Combine
                // returns it unchanged.
                await RunCommand(Path.Combine(localDir, launchConfigPath));
            }
            else {
                Console.WriteLine("ERROR: Could not find launch configuration.");
            }
        }

        public async Task RunCommand(String launchPath) {
            string launchConfig = File.ReadAllText(launchPath);
            LaunchConfig launchRequest = JsonConvert.DeserializeObject<LaunchConfig>(launchConfig);

            /* If command is start with restart, stop and start application */
            if ((this.type == AppCommandType.start) && ("true".Equals(this.Options["restart"].Value))) {

                Params prms = launchRequest.Params;
                Target target = prms.Target;
                JObject status = await LoadStatus(prms.Name, target);
                if (status == null) {
                    Console.WriteLine("ERROR: Failed to get application status.");
                    return;
                }

                // Uses the first route to build the app URL, the same way PrintStatus does.
                string host = (String)status["routes"][0]["host"];
                string domain = (String)status["routes"][0]["domain"]["name"];
                string appUrl = "https://" + host + "." + domain;

                bool liveEdit = false;

                // Live edit is only queried when the app is STARTED and has dev mode enabled in
                // its environment; otherwise it stays false.
                if ("STARTED".Equals((string)status["state"]) && (status["environment_json"] != null) && ((bool?)status["environment_json"]["ENABLE_BLUEMIX_DEV_MODE"]).GetValueOrDefault() == true) {
                    liveEdit = await LoadLiveEdit(appUrl, target);
                }

                if (liveEdit) {
                    Console.WriteLine("Restarting \"{0}\"...", prms.Name);   
                    // Started is only sent when the stop call returned a response, but the status
                    // is printed either way.
                    JObject stopResponse = await ChangeAppState(appUrl, target, "Stopped");

                    if (stopResponse != null) {
                        await ChangeAppState(appUrl, target, "Started");
                    }

                    bool printResult = await PrintStatus(prms.Name, prms.Target);

                    if (!printResult) {
                        Console.WriteLine("FAILED.");
                    }
                }
                else {
                    Console.WriteLine("ERROR: Application is not in live edit mode.");
                }
            }
            else 
            {
                // load manifest file
                string manifestPath = MANIFEST;
                // A Path that does not end in "yml" is treated as a directory, so "sub" becomes
                // "sub/manifest.yml".
                if (launchRequest.Path != null && !launchRequest.Path.Equals("")) {
                    manifestPath = launchRequest.Path;
                    if(!manifestPath.EndsWith("yml")) {
                        manifestPath += Path.AltDirectorySeparatorChar + MANIFEST;
                    }
                }
                // A manifest loaded while creating the configuration in this run is reused.
                if (this.manifest == null) {
                    JObject result = await LoadManifest(manifestPath);
                    if (result == null) {
                        Console.WriteLine(string.Format("\nERROR: Could not find manifest \"{0}\".", manifestPath));
                        return;
                    }
                    manifest = (JObject)result["Contents"];
                }

                AppCommandRequest request = null;
                Params prms = launchRequest.Params;
                /* Build the start/stop request */
                if (this.type == AppCommandType.start) {

                    this.liveEdit = "true".Equals(this.Options["liveedit"].Value);
                    this.noLiveEdit = "true".Equals(this.Options["noliveedit"].Value);
                    // Both flags together are rejected. DoCommand sets allDone again after Command
                    // returns, and setting an already set ManualResetEvent has no further effect.
                    if (this.liveEdit && this.noLiveEdit) {
                        Console.WriteLine("\nYou can only specify one live edit flag at a time.");
                        allDone.Set();
                        return;
                    }
                    // --noliveedit turns off a detected live mode, while --liveedit fails when the
                    // project's plans do not allow live mode.
                    if (this.liveMode && this.noLiveEdit) {
                        this.liveMode = false;
                    }
                    else if (!liveMode && this.liveEdit) {
                        Console.WriteLine("\nApplication does not support live edit mode.");
                        allDone.Set();
                        return;
                    }
                    
                    StartAppRequest startRequest = new StartAppRequest();
                    request = startRequest;
                    // The project location is unescaped before it is sent as the content location.
                    startRequest.ContentLocation = Uri.UnescapeDataString(project.Location);
                    startRequest.Manifest = manifest;
                    startRequest.Packager = prms.DevMode != null ? prms.DevMode.Packager : null;

                    // Later merges override earlier ones, so instrumentation from the launch
                    // params wins over the DevMode instrumentation for the same keys.
                    if (liveMode) {
                        //use instrumentation parameters from launch shortcut and overwrite them with parameters from live edit
                        startRequest.Instrumentation = new JObject();
                        if (prms.DevMode != null && prms.DevMode.Instrumentation != null) {
                            startRequest.Instrumentation.Merge(prms.DevMode.Instrumentation);
                        }
                        if (prms.Instrumentation != null) {
                            startRequest.Instrumentation.Merge(prms.Instrumentation);
                        }
                    }
                    LogMetricsEvent(METRICS_ACTIONS.start, null);
                    Console.WriteLine(string.Format("Starting app:\n\n    {0}\n\nwith launch configuration:\n\n    {1}\n\nTarget: {2}\nOrg: {3}\nSpace: {4}\nManifest: {5}\nLive Edit Requested: {6}",
                        prms.Name, launchPath, 
                        prms.Target.Url, prms.Target.Org, prms.Target.Space, manifestPath, liveMode ? "Yes" : "No"));

                }
                if (this.type == AppCommandType.stop) {
                    // A stop sends only the state, name and target, with no manifest.
                    StopAppRequest stopRequest = new StopAppRequest();
                    request = stopRequest;
                    stopRequest.State = "Stopped";
                    LogMetricsEvent(METRICS_ACTIONS.stop, null);
                    Console.WriteLine(string.Format("Stopping app:\n\n    {0}\n\nwith launch configuration:\n\n    {1}\n\nTarget: {2}\nOrg: {3}\nSpace: {4}\nManifest: {5}",
                        prms.Name, launchPath,
                        prms.Target.Url, prms.Target.Org, prms.Target.Space, manifestPath));
                }
                // The name and target come from the launch configuration for both start and stop.
                request.Name = prms.Name;

                request.Target = prms.Target;

                Console.WriteLine(type == AppCommandType.start ? "Starting..." : "Stopping...");
                // Null properties are left out, and the exact JSON is echoed before it is sent.
                string requestJson = JsonConvert.SerializeObject(request, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                Console.WriteLine(requestJson);
                /* Get start/stop response */
                 
                JObject response = await Put<JObject>("/code/cfapi/apps", "", new Dictionary<string, string> { { "CF-Version", "1" } }, new StringContent(requestJson));
                    
                // A non-null response is followed by the status report; a null one is reported as
                // a failure.
                if (response != null) {
                    await PrintStatus(request.Name, request.Target);
                }
                else {
                    Console.WriteLine("Failed.");
                }
            }
            
        }

        /// <summary>
        /// Live mode is on when any plan has application type "node.js" and an empty Required list;
        /// a null plans response gives false.
        /// </summary>
        private async Task<bool> ComputeLiveMode() {
            CFPlansResponse plansResponse = await GetAppPlans();
            if (plansResponse != null) {
                foreach (CFPlan plan in plansResponse.Children) {
                    if ("node.js".Equals(plan.ApplicationType) && plan.Required.Count == 0) {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
