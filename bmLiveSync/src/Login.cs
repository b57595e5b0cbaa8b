/*
 * Logs in over HTTPS and saves the session for later commands. Run in the base class parses the
 * options, loads any saved session, prompts for a missing user name, then calls Execute and waits
 * on allDone. DoLogin asks for the server and a hidden password, posts them as a form with a new
 * cookie jar, and checks the login by loading the workspaces. Only when a workspace comes back are
 * the cookies and the server info, with the first workspace's location, written to the blive
 * folder. A usage event is posted either way before allDone is set.
 */
using bmLiveSync.Model;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace bmLiveSync
{
    /// <summary>
    /// Logs the user in and keeps the session cookies and the server info for later commands.
    /// </summary>
    public class Login : Command
    {
        private JazzHubUser user;

        public Login(ManualResetEvent allDone) : base(allDone) { }

        /// <summary>
        /// Returns usage information for the command.
        /// </summary>
        protected override string Usage()
        {
            return @"bl login

NAME:
   login – Log in to the server

ALIAS:
   l

USAGE:
   bl login [USERNAME] [-s SERVER]

EXAMPLE:
   bl login (prompts for the user name, the server and the password)
   bl login myname -s myserver.example.com

ARGUMENTS:
   USERNAME       the user name to log in with

OPTIONS:
   -s             host name of the server, asked for when not given
";
        }

        protected override Dictionary<string, Option> DefinedOptions()
        {
            Dictionary<string, Option> options = base.DefinedOptions();
            // Given as "-s host". Its empty default means the server is asked for.
            options.Add("s", new Option("", false, "Server"));
            return options;
        }

        protected override List<string> RequiredArgs()
        {
            // One required argument, so Run prompts "User Name: " when the command line gives
            // none, and the answer becomes Arguments[0].
            return new List<string> { "User Name" };
        }

        /// <summary>
        /// Does not block; DoLogin signals allDone when it finishes.
        /// </summary>
        protected override void Execute()
        {
            DoLogin();
        }

        /// <summary>
        /// Posts the credentials; on success saves the session cookies and the server info.
        /// </summary>
        public async void DoLogin()
        {
            string server = Options["s"].Value;
            if (server.Equals(""))
            {
                server = CollectOption("Server", false) ?? "";
            }
            string password = CollectOption("Password", true) ?? "";
            user = new JazzHubUser(Arguments[0]);

            Console.Write("Logging in...");
            // Send reads this field when it builds its handler, so only this login's cookies end
            // up saved below.
            cookieContainer = new CookieContainer();
            try
            {
                user.LoginResponse = await Send<LoginResponse>(HttpMethod.Post, server, "/login/form", "", new Dictionary<string, string>(),
                    new FormUrlEncodedContent(new Dictionary<string, string> { { "login", user.Username ?? "" }, { "password", password } }));
                if (user.LoginResponse != null)
                {
                    user.WorkspaceResponse = await LoadWorkspaces(server);
                }
            }
            catch (UriFormatException)
            {
                // The server name given is not a host name.
            }

            // The count check guards the Workspaces[0] lookup. A failed request leaves
            // WorkspaceResponse null.
            if (user.WorkspaceResponse != null && user.WorkspaceResponse.Workspaces.Count > 0)
            {
                serverInfo = new ServerInfo { Server = server, Workspace = user.WorkspaceResponse.Workspaces[0].Location };
                Util.SaveJson("cookies", cookieContainer.GetAllCookies());
                Util.SaveJson("serverinfo", serverInfo);
                Console.WriteLine(" succeeded.");
            }
            else
            {
                Console.WriteLine(" failed.");
            }

            await LogMetricsEvent(METRICS_ACTIONS.login, null);
            // Run blocks on allDone until this is set, so it comes after the saving and the
            // metrics post.
            allDone.Set();
        }
    }
}
