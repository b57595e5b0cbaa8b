/*
 * Logs the user out by deleting locally stored session data under the "blive" folder in the user's
 * application-data directory. With the clean option, the whole folder is deleted recursively.
 * Otherwise only the cookies file is removed. Execute starts DoLogout without awaiting it, so the
 * caller learns that it has finished through allDone, which DoLogout sets once the metrics call
 * completes or an IO or access error has been printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace bmLiveSync
{
    public class Logout : Command
    {
        public Logout(ManualResetEvent allDone)
            : base(allDone)
        {   
        }

        protected override string Usage()
        {
            return @"bl logout

NAME:
   logout – Log user out

ALIAS:
   lo

USAGE:
   bl logout
";
        }

        protected override Dictionary<string, Option> DefinedOptions()
        {
            var op = base.DefinedOptions();
            Option o = new Option("", false, "Clean");
            // Both keys point to the same Option instance, so the value read through Options["c"]
            // reflects either spelling.
            op.Add("c", o);
            op.Add("clean", o);
            return op;
        }

        public async void DoLogout()
        {
            try
            {
                String appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                String blivedir = Path.Combine(appdata, "blive");
                

                // The match is exact and case-sensitive, so a null value or any other text takes
                // the cookie-only branch.
                if ("true".Equals(Options["c"].Value))
                {
                    if (Directory.Exists(blivedir))
                    {
                        Directory.Delete(blivedir, true);
                    }
                }
                else
                {
                    String cookieFile = Path.Combine(blivedir, "cookies");
                    if (File.Exists(cookieFile))
                        File.Delete(cookieFile);
                }

                Console.Write("Logging out... succeeded.");
                await LogMetricsEvent(METRICS_ACTIONS.logout, null);
            }
            catch (IOException e)
            {
                Console.WriteLine(e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                Console.WriteLine(e.Message);
            }
            // Signals the waiting caller after the metrics call finishes or a failed delete is
            // reported.
            allDone.Set();
        }

        protected override void Execute()
        {
            DoLogout();
        }


    }
}
