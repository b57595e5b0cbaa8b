using bmLiveSync.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace bmLiveSync
{
    /// <summary>
    /// Base of every bl command: reads the command line, asks for missing arguments, runs the
    /// command and waits on allDone before handling its results.
    /// </summary>
    public abstract class Command
    {
        public const string VERSION = "1.0.0";

        public enum METRICS_ACTIONS { login, logout, projects, sync, start, stop, status };

        protected ManualResetEvent allDone;
        protected bool verbose;
        protected bool debug;
        protected CookieContainer cookieContainer;
        protected ServerInfo serverInfo;

        /// <summary>
        /// The options this command defines, filled in from the command line.
        /// </summary>
        protected Dictionary<string, Option> Options { get; set; }

        /// <summary>
        /// The arguments given before the options, then those asked for.
        /// </summary>
        protected List<string> Arguments { get; set; }

        public Command(ManualResetEvent allDone)
        {
            this.allDone = allDone;
        }

        public void Run(string[] args)
        {
            Options = DefinedOptions();
            Arguments = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-") || args[i].Length == 1)
                {
                    Arguments.Add(args[i]);
                    continue;
                }
                string name = args[i].TrimStart('-').ToLower();
                if (!Options.ContainsKey(name))
                {
                    Console.WriteLine(Usage());
                    return;
                }
                // "-x VALUE" takes the next argument; "--name" and a lone "-x" are switches.
                bool takesValue = !args[i].StartsWith("--") && i + 1 < args.Length && !args[i + 1].StartsWith("-");
                Options[name].Value = takesValue ? args[++i] : "true";
            }

            if ("true".Equals(Options["help"].Value))
            {
                Console.WriteLine(Usage());
                return;
            }
            verbose = "true".Equals(Options["verbose"].Value);
            debug = "true".Equals(Options["debug"].Value);

            Initialize();

            List<string> required = RequiredArgs();
            for (int i = Arguments.Count; i < required.Count; i++)
            {
                string argument = CollectArgument(i);
                if (argument == null)
                {
                    return;
                }
                Arguments.Add(argument);
            }

            Execute();
            allDone.WaitOne();
            HandleResults();
        }

        protected abstract string Usage();

        protected abstract void Execute();

        protected virtual Dictionary<string, Option> DefinedOptions()
        {
            Dictionary<string, Option> options = new Dictionary<string, Option>();
            Option help = new Option("", false, "Help");
            Option verbose = new Option("", false, "Verbose");
            options.Add("help", help);
            options.Add("h", help);
            options.Add("verbose", verbose);
            options.Add("v", verbose);
            options.Add("debug", new Option("", false, "Debug"));
            return options;
        }

        /// <summary>
        /// Loads the saved session: the cookies and the server info that login wrote.
        /// </summary>
        protected virtual void Initialize()
        {
            cookieContainer = new CookieContainer();
            foreach (Cookie cookie in Util.ReadJson<List<Cookie>>("cookies") ?? new List<Cookie>())
            {
                cookieContainer.Add(cookie);
            }
            serverInfo = Util.ReadJson<ServerInfo>("serverinfo");
        }

        protected virtual List<string> RequiredArgs()
        {
            return new List<string>();
        }

        protected virtual string CollectArgument(int index)
        {
            return CollectOption(RequiredArgs()[index], false);
        }

        protected virtual bool HandleResults()
        {
            return true;
        }

        /// <summary>
        /// Writes the prompt (a name gets ": " after it) and reads one line, null at the end of the
        /// input. A hidden answer is read without echo where there is a terminal.
        /// </summary>
        protected string CollectOption(string prompt, bool hidden)
        {
            Console.Write(prompt.EndsWith(" ") ? prompt : prompt + ": ");
            if (!hidden || Console.IsInputRedirected)
            {
                return Console.ReadLine();
            }
            StringBuilder line = new StringBuilder();
            ConsoleKeyInfo key;
            while ((key = Console.ReadKey(true)).Key != ConsoleKey.Enter)
            {
                if (key.Key == ConsoleKey.Backspace)
                {
                    line.Length = Math.Max(0, line.Length - 1);
                }
                else if (key.KeyChar != '\0')
                {
                    line.Append(key.KeyChar);
                }
            }
            Console.WriteLine();
            return line.ToString();
        }

        protected Task<T> Get<T>(string path, string query, Dictionary<string, string> headers)
        {
            return Send<T>(HttpMethod.Get, serverInfo?.Server, path, query, headers, null);
        }

        protected Task<T> Put<T>(string path, string query, Dictionary<string, string> headers, HttpContent content)
        {
            return Send<T>(HttpMethod.Put, serverInfo?.Server, path, query, headers, content);
        }

        /// <summary>
        /// HTTPS request to the server with the session cookies; default(T) when there is no
        /// server, on a failed status or on an HttpRequestException.
        /// </summary>
        protected async Task<T> Send<T>(HttpMethod method, string server, string path, string query, Dictionary<string, string> headers, HttpContent content)
        {
            if (server == null)
            {
                return default(T);
            }
            HttpClientHandler handler = new HttpClientHandler();
            handler.CookieContainer = cookieContainer;
            HttpClient client = new HttpClient(handler);

            UriBuilder uri = new UriBuilder();
            uri.Scheme = "https";
            uri.Host = server;
            uri.Path = path;
            uri.Query = query;

            var httpRequestMessage = new HttpRequestMessage(method, uri.Uri);
            foreach (KeyValuePair<string, string> header in headers)
            {
                httpRequestMessage.Headers.Add(header.Key, header.Value);
            }
            httpRequestMessage.Content = content;

            try
            {
                var httpResponseMessage = await client.SendAsync(httpRequestMessage);
                httpResponseMessage.EnsureSuccessStatusCode();
                string responseString = await httpResponseMessage.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<T>(responseString);
            }
            catch (HttpRequestException e)
            {
                if (debug)
                {
                    Console.WriteLine("Problem " + e.ToString());
                }
                return default(T);
            }
        }

        /// <summary>
        /// Posts a usage event to the server. Never throws.
        /// </summary>
        protected async Task LogMetricsEvent(METRICS_ACTIONS action, string detail)
        {
            try
            {
                string json = JsonConvert.SerializeObject(new Dictionary<string, string> { { "action", action.ToString() }, { "detail", detail } });
                await Send<object>(HttpMethod.Post, serverInfo?.Server, "/metrics", "", new Dictionary<string, string>(), new StringContent(json, Encoding.UTF8, "application/json"));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The logged-in user's workspaces on the given server.
        /// </summary>
        protected Task<WorkspaceResponse> LoadWorkspaces(string server)
        {
            return Send<WorkspaceResponse>(HttpMethod.Get, server, "/workspace", "", new Dictionary<string, string> { { "Orion-Version", "1" } }, null);
        }

        /// <summary>
        /// A workspace or folder with its children, from path?query.
        /// </summary>
        protected Task<Workspace> LoadWorkspace(string path, string query)
        {
            return Get<Workspace>(path, query, new Dictionary<string, string> { { "Orion-Version", "1" } });
        }

        /// <summary>
        /// The project of that name among the children of the workspace, null when there is none.
        /// </summary>
        protected async Task<FileMetadata> GetOrionProject(string workspaceLocation, string projectName)
        {
            Workspace workspace = await LoadWorkspace(workspaceLocation, "");
            if (workspace == null || workspace.Children == null)
            {
                return null;
            }
            return workspace.Children.FirstOrDefault(p => p.Name.Equals(projectName));
        }

        /// <summary>
        /// The project named by the first argument: its Id, its full name "alias | name", or the
        /// bare name of a project of the logged in user. Null, with the reason printed, otherwise.
        /// </summary>
        protected async Task<FileMetadata> LoadProjects()
        {
            if (serverInfo == null || cookieContainer.Count == 0)
            {
                Console.WriteLine("Not logged in. Please run the login command first.");
                return null;
            }
            WorkspaceResponse workspaceResponse = await LoadWorkspaces(serverInfo.Server);
            Workspace workspace = workspaceResponse == null ? null : await LoadWorkspace(serverInfo.Workspace, "");
            if (workspace == null || workspace.Children == null)
            {
                Console.WriteLine("Failed: Unable to retrieve projects. Please run the login command again.");
                return null;
            }
            string name = Arguments[0];
            FileMetadata project = workspace.Children.FirstOrDefault(p => name.Equals(p.Id) || name.Equals(p.Name))
                ?? workspace.Children.FirstOrDefault(p => p.Name.Equals(workspaceResponse.UserName + " | " + name));
            if (project == null)
            {
                Console.WriteLine(string.Format("Project \"{0}\" not found.", name));
            }
            return project;
        }
    }
}
