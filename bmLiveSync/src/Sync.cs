/*
 * Keeps a local folder and a remote project's files in step over HTTPS, using a saved snapshot of
 * the last synchronized state to tell which side changed. Synchronize resolves the project and
 * folder and records the pairing. DoSync then runs one reconcile pass (download,
 * wipe-and-download, zip upload, or a diff of both sides against the snapshot) before starting
 * live sync. Live sync has two producers: a 10 second poll that diffs the remote list, and a file
 * watcher that queues local changes. Both feed a DispatchQueue that processDispatchQueue drains
 * through sendFile and receiveFile. masterFSTable is the shared snapshot, guarded by tableLock and
 * saved after each event, and shouldExit plus allDone end the run.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Timers;
using bmLiveSync.Model;
using Newtonsoft.Json;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Linq;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using System.Text;

namespace bmLiveSync
{
    /// <summary>
    /// Uses members inherited from Command such as allDone, serverInfo, cookieContainer, debug,
    /// verbose and Options. allDone is what lets Execute return, so the paths here that end the run
    /// set it.
    /// </summary>
    public class Sync : Command
    {
        /// <summary>
        /// Signature of the native console control callback; OnConsoleCtrl ignores the event kind
        /// it receives.
        /// </summary>
        private delegate bool HandlerRoutine(int ctrlType);
        /// <summary>
        /// Holds the delegate given to SetConsoleCtrlHandler so the garbage collector cannot
        /// reclaim it while native code still keeps a pointer to it.
        /// </summary>
        static HandlerRoutine controlHandler;

        /// <summary>
        /// Last synchronized snapshot. Keys are paths relative to localDir with the platform
        /// separator, and directory keys end in a separator. Values carry a timestamp and a SHA-1
        /// hex string, or "0" for directories. Diffs against it decide which adds, modifies and
        /// deletes are queued.
        /// </summary>
        private Dictionary<string, FileEntry> masterFSTable;
        /// <summary>
        /// Name under which Util persists masterFSTable; reconcileFS derives it from localDir, so
        /// it is unset until then.
        /// </summary>
        private string masterFSTableName;
        /// <summary>
        /// Absolute local root without a trailing separator. Keys are cut from full paths with
        /// Substring(localDir.Length + 1), which depends on that form.
        /// </summary>
        private string localDir;
        private FileMetadata project;
        /// <summary>
        /// Event queue shared by the reconcile step, the watcher and the poll, and drained by
        /// processDispatchQueue. Its locked flag is set while changes are gathered;
        /// compareLocalRemote or batchTimer clears it.
        /// </summary>
        private DispatchQueue dispatchQueue;
        /// <summary>
        /// Fires OnTimedEvent every 10 seconds to pull remote changes. It is paused around each
        /// dispatched transfer and shrunk to 10 ms on exit so the shutdown check runs at once.
        /// </summary>
        private System.Timers.Timer pollTimer;
        /// <summary>
        /// Debounce for local events. installFileMonitor restarts it on each event, and its handler
        /// unlocks the queue 500 ms after the last one.
        /// </summary>
        private System.Timers.Timer batchTimer;
        /// <summary>
        /// Maps a lowercased local directory path to the id of the project it syncs with. It is
        /// loaded in Initialize and saved by Synchronize before DoSync starts.
        /// </summary>
        private Dictionary<string, string> syncTable;
        /// <summary>
        /// Set from the options in Synchronize, with at most one of the two true. While true,
        /// sendFile allows deleting forbidden directories and skips the whole-folder guard;
        /// reconcileFS clears it after the upload succeeds.
        /// </summary>
        private bool isOverwriteRemote;
        private bool isOverwriteLocal;
        /// <summary>
        /// Set by 'q', Ctrl+C, an IO failure while receiving, or a deletion guard. The loops and
        /// timer handler check it and set allDone to end the run.
        /// </summary>
        private bool shouldExit;

        /// <summary>
        /// Win32 registration of a console control handler; Synchronize calls it only on Windows.
        /// </summary>
        [DllImport("Kernel32")]
        static extern bool SetConsoleCtrlHandler(HandlerRoutine handler, bool add);

        protected override List<string> RequiredArgs()
        {
            // The single required argument is the project name; CollectArgument can fill it from
            // syncTable.
            return new List<string> { "Project Name" };
        }

        protected override Dictionary<string, Option> DefinedOptions()
        {
            Dictionary<string, Option> options = base.DefinedOptions();
            // Both -d and --dir share this one Option object, so either spelling sets the same
            // value. Synchronize later reads it back through the "d" key.
            Option dirOption = new Option(Directory.GetCurrentDirectory(), true, "Local Dir");
            options.Add("d", dirOption);
            options.Add("dir", dirOption);
            // Synchronize treats these switches as on only when their value is the string "true".
            options.Add("overwritelocal", new Option("", false, "Overwrite Local"));
            options.Add("overwriteremote", new Option("", false, "Overwrite Remote"));
            return options;
        }

        /// <summary>
        /// Guards masterFSTable against concurrent use by the watcher task, the timer thread and
        /// the dispatch loop. The diff and transfer code takes it around snapshot reads and writes.
        /// </summary>
        private object tableLock = new object();

        public Sync(ManualResetEvent allDone) : base(allDone)
        {
        }

        protected override void Initialize()
        {
            base.Initialize();
            // The snapshot starts empty here; reconcileFS replaces it with the saved one or one
            // rebuilt from disk.
            syncTable = Util.ReadDirProjTable();
            masterFSTable = new Dictionary<string, FileEntry>();
        }

        /// <summary>
        /// Runs the whole session: reconcile once, then start the poll timer, the queue drain and
        /// the file watcher, and wait for 'q'. Being async void, it hands control back to
        /// Synchronize at its first await. Execute learns that the run is over only through
        /// allDone.
        /// </summary>
        public async void DoSync(string lDir, FileMetadata project)
        {
            await LogMetricsEvent(METRICS_ACTIONS.sync, "start");

            /********************************
                * Set up local shadow structures
                */

            localDir = lDir;

            this.project = project;

            Console.WriteLine(
                "Synchronizing project:\n\n    {0}\n\nwith:\n\n    {1}\n",
                project.Name, localDir);

            //prime the pump on the FS monitor
            dispatchQueue = new DispatchQueue();

            //start watching our local dir
            if (!(await reconcileFS()) || shouldExit)
            {
                // A failed reconcile, or a guard that set shouldExit during it, ends the run
                // before any timer or watcher starts.
                allDone.Set();
                return;
            }

            // Reset the patch counter to ensure batching on any local/remote
            // sync operations that were suspended durin the FS reconcile.
            batchTimer = new System.Timers.Timer(500);
            // Only the handler is attached here. The timer is not started, so its first unlock
            // comes after installFileMonitor's first Start call.
            batchTimer.Elapsed += (s, e) =>
            {
                dispatchQueue.SetLocked(false);
            };

            //set up the timer-based patrol for updates from the server
            pollTimer = new System.Timers.Timer(10000);
            // OnTimedEvent disables the timer on entry and enables it again after its diff.
            // Re-enabling restarts the count, so the 10 second gap is measured from the end of
            // each poll.
            pollTimer.Elapsed += OnTimedEvent;
            pollTimer.Enabled = true;
            pollTimer.AutoReset = true;

            //kick off the local dispatch queue runner
            var task = Task.Factory.StartNew(async () =>
            {
                // With flush false the loop ends only when the enumerator runs out or shouldExit
                // is set, not when the queue is momentarily empty.
                await processDispatchQueue(false);
            });

            //kick off the local watcher now that we're ready
            Task.Factory.StartNew(() =>
            {
                // The watcher runs on its own task and keeps feeding the queue while the key loop
                // below blocks this method.
                installFileMonitor(localDir);

            });

            Console.WriteLine("Starting synchronization.\nPress 'q' to stop synchronization.");
            ConsoleKeyInfo keyStroke;
            do
            {
                // ReadKey(true) does not echo the key. Only a lowercase 'q' ends the loop, and
                // other keys are ignored.
                keyStroke = Console.ReadKey(true);
            } while (keyStroke.KeyChar != 'q');
            Console.Write("Exiting...");

            await LogMetricsEvent(METRICS_ACTIONS.sync, "stop");

            shouldExit = true;

            // Shrinking the interval makes the next OnTimedEvent fire after 10 ms; it sees
            // shouldExit and sets allDone. If a transfer has the timer paused at that moment,
            // processDispatchQueue sets allDone after that event instead.
            pollTimer.Interval = 10;
        }

        /// <summary>
        /// One poll cycle on the timer thread. It stops the run if the local root vanished or was
        /// emptied; otherwise it fetches the remote list and queues the differences. When it stops
        /// the run it leaves the timer disabled, so no further polls happen.
        /// </summary>
        private async void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            pollTimer.Enabled = false;

            // If no project folder is found, do not continue synchronization
            HandleEntireProjectDelete();
            // shouldExit may come from the check just above or already be set by 'q' or Ctrl+C;
            // either way this cycle ends the run.
            if (shouldExit)
            {
                allDone.Set();
                return;
            }

            RemoteFileList remoteFileList = await getRemoteList();

            // A failed request yields null and skips this cycle's diff. The timer is still
            // re-enabled, so the list is fetched again 10 seconds later.
            if (remoteFileList != null)
            {
                compareLocalRemote(remoteFileList);
                if (shouldExit)
                {
                    allDone.Set();
                    return;
                }
            }

            pollTimer.Enabled = true;
        }

        /// <summary>
        /// Fetches the workspace file list filtered to this project's id and parses it into a
        /// RemoteFileList. A non-success status or network failure raises HttpRequestException and
        /// yields null. Other exceptions, such as a JSON parse error, propagate to the caller.
        /// </summary>
        private async Task<RemoteFileList> getRemoteList()
        {
            RemoteFileList remoteFileList = null;
            HttpClientHandler handler = new HttpClientHandler();
            handler.CookieContainer = cookieContainer;
            HttpClient client = new HttpClient(handler);

            UriBuilder uri = new UriBuilder();
            uri.Scheme = "https";
            uri.Host = serverInfo.Server;
            uri.Path = serverInfo.Workspace;
            // The project id is appended as it stands; for an id p1 the query is
            // fileList=true&filter=p1.
            uri.Query = "fileList=true&filter=" + project.Id;

            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, uri.Uri);
            // Each request built in this class carries the Orion-Version: 1 header.
            httpRequestMessage.Headers.Add("Orion-Version", "1");

            try
            {
                // The timeout is set before SendAsync because HttpClient rejects property changes
                // after its first request.
                client.Timeout = TimeSpan.FromMinutes(15);
                var httpResponseMessage = await client.SendAsync(httpRequestMessage);
                httpResponseMessage.EnsureSuccessStatusCode();
                string responseString = await httpResponseMessage.Content.ReadAsStringAsync();
                remoteFileList = JsonConvert.DeserializeObject<RemoteFileList>(responseString);
            }
            catch (HttpRequestException)
            {
            }
            return remoteFileList;
        }

        /// <summary>
        /// Aligns both sides once before live sync. A missing or empty folder is filled from the
        /// server, and --overwritelocal wipes and refills a non-empty one. --overwriteremote
        /// deletes the remote children and uploads a zip of the folder. Otherwise changes since the
        /// saved snapshot are diffed and replayed, unless one path changed on both sides. Returning
        /// false ends the run.
        /// </summary>
        private async Task<bool> reconcileFS()
        {
            // Set up shadow filesystem table
            // The shadow table file is named after the Base64 of the UTF-8 local path, so each
            // local folder keeps its own table.
            masterFSTableName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(localDir));

            // Overwrite local content with remote content
            if (Directory.Exists(localDir) && Directory.GetFileSystemEntries(localDir).Length > 0)
            {
                // Only an existing folder with entries has anything to overwrite or diff; the
                // final else branch handles the rest by downloading.
                if (isOverwriteLocal)
                {
                    string confirmation = string.Format("\nGoing to overwrite contents of directory:\n\n    {0}\n\nwith the contents of project:\n\n    {1}.\n", localDir, project.Name);
                    if (!ShouldContinue(confirmation))
                    {
                        return false;
                    }

                    try
                    {
                        // Deletion is tried up to 10 times with 100 ms pauses, and
                        // DeleteDirectoryContents reports any failure as false. For example, a
                        // file released after 150 ms fails attempts one and two and is removed on
                        // the third, at about 200 ms.
                        int maxTry = 10, currentTry = maxTry;
                        bool retVal = false;
                        do
                        {
                            if (currentTry != maxTry)
                            {
                                if (debug)
                                {
                                    Console.WriteLine("DELETION FAILED Trying again!");
                                }
                                Thread.Sleep(100);
                            }
                            currentTry--;
                            // Remove everything in the project download directory including subdirectories without removing the directory itself.
                            retVal = DeleteDirectoryContents(localDir);
                        } while (!retVal && currentTry > 0);
                        if (!retVal)
                        {
                            Console.WriteLine("Problem deleting old folder. Please try again.");
                            return false;
                        }

                        // DeleteDirectoryContents keeps the folder itself, so this call normally
                        // finds it present; it recreates the folder only if something removed it.
                        Directory.CreateDirectory(localDir);

                        // Download from into local download directory
                        bool status = await getRemoteContents();

                        // Cleared whether or not the download succeeded; on failure the false
                        // status ends the run anyway.
                        isOverwriteLocal = false;

                        return status;
                    }
                    catch (System.IO.IOException e)
                    {
                        Console.WriteLine(e.Message);
                        return false;
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        Console.WriteLine(e.Message);
                        return false;
                    }
                }
                // Overwrite remote with local content
                else if (isOverwriteRemote)
                {
                    string confirmation = string.Format("\nGoing to overwrite contents of project:\n\n    {0}\n\nwith the contents of directory:\n\n    {1}.\n", project.Name, localDir);
                    if (!ShouldContinue(confirmation))
                    {
                        return false;
                    }

                    // Holds one flag per FORBIDDEN_DELETION_DIRS entry, at the same index, saying
                    // whether that directory exists locally. A forbidden remote child is deleted
                    // only when a local copy will replace it in the upload.
                    var project_dirs = FORBIDDEN_DELETION_DIRS.Select(s => { return Directory.Exists(Path.Combine(localDir, s)); }).ToList();

                    var workspaceResponse = await LoadWorkspaces(serverInfo.Server);
                    if (workspaceResponse == null)
                    {
                        Console.WriteLine("Workspace not able to be loaded.\n");
                        return false;
                    }

                    // Re-reads the project through the first workspace to get its
                    // ChildrenLocation.
                    FileMetadata projectMetaData = await GetOrionProject(workspaceResponse.Workspaces[0].Location, project.Name);
                    if (projectMetaData == null)
                    {
                        Console.WriteLine("Workspace not able to be loaded.\n");
                        return false;
                    }

                    //Now that you know the Workspace ID, go get the list of children in the Workspace we want
                    string projectChildrenLocation = projectMetaData.ChildrenLocation;

                    // ChildrenLocation is split at the first '?'. The part before it is the path,
                    // and the part after it is passed as the workspace query. For example, /x/y?q
                    // gives the path /x/y and the query q.
                    var queryIndex = projectChildrenLocation.IndexOf("?");
                    var workspaceid = projectChildrenLocation.Substring(queryIndex + 1);

                    var path = projectChildrenLocation.Substring(0, queryIndex);

                    Workspace designatedWorkspace = await LoadWorkspace(path, workspaceid);
                    if (designatedWorkspace != null)
                    {

                        IList<FileMetadata> children = designatedWorkspace.Children;

                        foreach (FileMetadata child in children)
                        {
                            // Child locations become keys relative to localDir. A directory
                            // location ending in '/' gives a key ending in the separator, which is
                            // the form FORBIDDEN_DELETION_DIRS entries use.
                            string localFQPath = RemoteToLocal(child.Location, true);

                            // IndexOf runs only when the key is in the list, thanks to
                            // short-circuit evaluation, so it never yields -1 here.
                            if (!FORBIDDEN_DELETION_DIRS.Contains(localFQPath) || project_dirs[FORBIDDEN_DELETION_DIRS.IndexOf(localFQPath)])
                            {
                                // Each delete is queued as a send, and its key is seeded into
                                // masterFSTable. This is needed because sendFile drops a delete
                                // whose key the snapshot does not hold.
                                dispatchQueue.AddFile(new FileEvent(localFQPath, Path.Combine(localDir, localFQPath), FileEvent.txType.send, FileEvent.eventType.delete));
                                masterFSTable.Add(localFQPath, new FileEntry(0, "")); // OK to add -- not updating remote
                            }
                        }
                    }

                    // Flush mode drains only what is queued and then returns, so the upload starts
                    // after every delete has been sent.
                    await processDispatchQueue(true);

                    // Zip everything in localDir, upload zip and invoke FileOperations/import.
                    var zipFile = Path.Combine(Util.BLiveFolder, "upload" + DateTime.Now.ToBinary() + ".zip");

                    if (zipAllFiles(localDir, zipFile))
                    {
                        bool status = await setRemoteContents(zipFile);

                        // The temporary zip is removed either way, and an IOException while
                        // deleting it is ignored.
                        try
                        {
                            if (File.Exists(zipFile))
                            {
                                File.Delete(zipFile);
                            }
                        }
                        catch (IOException)
                        { }

                        if (!status)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Console.WriteLine(string.Format("Failed to zip \"{0}\".", localDir));
                        return false;
                    }

                    // On success setRemoteContents has already rebuilt and saved masterFSTable
                    // from the local folder.
                    isOverwriteRemote = false;
                }
                else
                {
                    //Get flat list of local content here
                    masterFSTable = Util.ReadMasterFSTable(masterFSTableName);

                    Dictionary<string, FileEvent> localDeltas = new Dictionary<string, FileEvent>();
                    Dictionary<string, FileEvent> remoteDeltas = new Dictionary<string, FileEvent>();
                    Dictionary<string, FileEntry> currentFS = new Dictionary<string, FileEntry>();

                    //go walk our local content, hashing files on the fly, and looking up
                    //in previous table to see what has changed, added, or deleted
                    if (!DirSearch(localDir, currentFS, true))
                    {
                        // A partial scan would make unread files look deleted, so the whole
                        // reconcile is abandoned.
                        Console.WriteLine(string.Format("Failed to read \"{0}\".", localDir));
                        return false;
                    }

                    //get list of stuff to send to remote (deleted local stuff)
                    var toDelete = masterFSTable.Keys.Except(currentFS.Keys);
                    // A forbidden directory that vanished locally stops the run instead of being
                    // deleted remotely.
                    foreach (var file in toDelete)
                    {
                        if (FORBIDDEN_DELETION_DIRS.Contains(file))
                        {
                            HandleForbiddenDirDelete(file);
                            return false;
                        }
                        localDeltas.Add(file, new FileEvent(file, Path.Combine(localDir, file), FileEvent.txType.send, FileEvent.eventType.delete));
                    }

                    //get list of stuff to send to remote (added local stuff)
                    var toAdd = currentFS.Keys.Except(masterFSTable.Keys);
                    foreach (var file in toAdd)
                    {
                        localDeltas.Add(file, new FileEvent(file, Path.Combine(localDir, file), FileEvent.txType.send, FileEvent.eventType.add));
                    }


                    //get list of stuff to send to remote (modified local stuff)
                    var toModify = currentFS.Where(entry => masterFSTable.ContainsKey(entry.Key) && !masterFSTable[entry.Key].Equals(entry.Value)).ToDictionary(entry => entry.Key, entry => entry.Value);
                    // Keys present in both snapshots whose FileEntry values are not Equal count as
                    // modifications; FileEntry.Equals decides what counts as a change.
                    foreach (var file in toModify)
                    {
                        localDeltas.Add(file.Key, new FileEvent(file.Key, Path.Combine(localDir, file.Key), FileEvent.txType.send, FileEvent.eventType.modify));
                    }

                    //Now find out about remote changes
                    //get flat list of remote content here
                    RemoteFileList remoteFileList = await getRemoteList();
                    // Without the remote list no conflict check is possible, so the reconcile
                    // fails before sending any local delta.
                    if (remoteFileList == null)
                    {
                        Console.WriteLine(string.Format("Failed to list the files of \"{0}\".", project.Name));
                        return false;
                    }

                    //decorate 'remotefileList' Json structure with localized filenames
                    Dictionary<string, FileEntry> expandedRemoteFileList = new Dictionary<string, FileEntry>();

                    IList<FileList> files = remoteFileList.FileList;
                    // Remote keys are built like local ones: the project.Location prefix is cut,
                    // the rest is unescaped, and '/' becomes the platform separator. For example,
                    // the suffix src/a%20b.txt becomes src\a b.txt on Windows. A location ending
                    // in '/' keeps a trailing separator and gets sha "0", matching DirSearch's
                    // directory entries.
                    foreach (FileList file in files)
                    {
                        bool isFile = !file.Location.EndsWith("/");
                        expandedRemoteFileList.Add(Uri.UnescapeDataString(file.Location.Substring(project.Location.Length)).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar), new FileEntry(Convert.ToInt64(file.LastModified), isFile ? file.SHA : "0"));
                    }

                    // Cross-compare remote Json structure & localLastSaveFSTable and figure out what has changed
                    var toRemoteDelete = masterFSTable.Keys.Except(expandedRemoteFileList.Keys).ToList();
                    // A key in the snapshot but absent remotely was deleted on the server. A
                    // forbidden directory here also stops the run.
                    foreach (var file in toRemoteDelete)
                    {
                        if (FORBIDDEN_DELETION_DIRS.Contains(file))
                        {
                            HandleForbiddenDirDelete(file);
                            return false;
                        }
                        remoteDeltas.Add(file, new FileEvent(file, Path.Combine(localDir, file), FileEvent.txType.receive, FileEvent.eventType.delete));
                    }

                    // Remote adds and modifies mirror the local ones, but as receive events that
                    // receiveFile downloads or applies.
                    var toRemoteAdd = expandedRemoteFileList.Keys.Except(masterFSTable.Keys).ToList();
                    foreach (var file in toRemoteAdd)
                    {
                        remoteDeltas.Add(file, new FileEvent(file, Path.Combine(localDir, file), FileEvent.txType.receive, FileEvent.eventType.add));
                    }

                    var toRemoteModify = expandedRemoteFileList.Where(entry => masterFSTable.ContainsKey(entry.Key) && !masterFSTable[entry.Key].Equals(entry.Value)).ToDictionary(entry => entry.Key, entry => entry.Value);
                    foreach (var file in toRemoteModify)
                    {
                        remoteDeltas.Add(file.Key, new FileEvent(file.Key, Path.Combine(localDir, file.Key), FileEvent.txType.receive, FileEvent.eventType.modify));
                    }

                    // Find conflicting changes and report to user
                    var conflicted = localDeltas.Where(entry => remoteDeltas.ContainsKey(entry.Key));
                    // A path changed on both sides is not merged; the run stops and lists it,
                    // leaving the choice to the user. For example, a.txt edited both locally and
                    // remotely appears in localDeltas and remoteDeltas, so it is reported here.
                    if (conflicted.Count() > 0)
                    {
                        Console.WriteLine("A synchronization conflict has been detected.  One or more files have been\nmodified independently in both the local directory and the project.  You will\nneed to delete either the local or the remote copy of the conflicting files(s).\n\nTo view or delete the remote copy, log in to Bluemix DevOps Services, navigate\nto the project, and open the Web IDE by clicking EDIT CODE.  You can then view\nthe affected files and decide which one to delete.  Alternately, use either\nthe --overwritelocal or --overwriteremote options.\n\nThe following files are in conflict:\n");

                        foreach (var entry in conflicted)
                        {
                            Console.WriteLine("    " + entry.Key);
                        }

                        return false;
                    }
                    else
                    {
                        // Reconcile by sending everything
                        if (localDeltas.Count > 0 || remoteDeltas.Count > 0)
                        {
                            Console.WriteLine("\nStandby. Reconciling local/remote...");
                            // Local deltas are added to the queue before remote ones. Both are
                            // then drained in flush mode before live sync begins.
                            foreach (var entry in localDeltas.Values)
                            {
                                dispatchQueue.AddFile(entry);
                            }
                            foreach (var entry in remoteDeltas.Values)
                            {
                                dispatchQueue.AddFile(entry);
                            }
                            await processDispatchQueue(true);
                        }
                    }
                }
            }
            else
            {
                // An empty or missing folder has nothing to upload, so --overwriteremote stops
                // here. Every other case in this branch downloads the project into the folder.
                if (isOverwriteRemote)
                {
                    Console.WriteLine("\nPlease select an existing dir with content to overwrite remote with.");

                    return false;
                }

                try
                {
                    Directory.CreateDirectory(localDir);

                    // Download from into local download directory
                    bool status = await getRemoteContents();

                    return status;
                }
                catch (System.IO.IOException e)
                {
                    Console.WriteLine(e.Message);
                    return false;
                }
                catch (UnauthorizedAccessException e)
                {
                    Console.WriteLine(e.Message);
                    return false;
                }
            }

            // Reached only after a successful overwrite-remote or diff pass; the other branches
            // return on their own.
            return true;
        }

        /// <summary>
        /// Downloads the project export as a zip and extracts it into localDir. It then copies
        /// server timestamps onto the extracted entries and rebuilds and saves masterFSTable from
        /// disk, so the snapshot matches what was just written. Only HttpRequestException becomes
        /// false; IO errors propagate to the handlers in reconcileFS.
        /// </summary>
        private async Task<bool> getRemoteContents()
        {
            HttpClientHandler handler = new HttpClientHandler();
            handler.CookieContainer = cookieContainer;
            HttpClient client = new HttpClient(handler);

            UriBuilder uri = new UriBuilder();
            uri.Scheme = "https";
            uri.Host = serverInfo.Server;

            string path = project.ExportLocation;

            // Without an export location there is nothing to fetch, so the run ends with false.
            if (path == null)
            {
                Console.WriteLine("FAILED: Your project appears to have no content.");
                return false;
            }

            // Everything from '?' on is cut, because UriBuilder.Path would escape a '?' into the
            // path instead of treating it as a query.
            if (path.Contains("?"))
            {
                path = path.Substring(0, path.IndexOf("?"));
            }
            uri.Path = path;

            //Write out the stream in binary format
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, uri.Uri);
            httpRequestMessage.Headers.Add("Orion-Version", "1");

            try
            {
                client.Timeout = TimeSpan.FromMinutes(15);
                Console.Write(string.Format("Initializing \"{0}\" with contents of \"{1}\"...", localDir, project.Name));
                var httpResponseMessage = await client.SendAsync(httpRequestMessage);
                httpResponseMessage.EnsureSuccessStatusCode();
                var httpStream = await httpResponseMessage.Content.ReadAsStreamAsync();

                try
                {
                    // The response is stored in a file under Util.BLiveFolder, because
                    // ZipFile.ExtractToDirectory takes an archive file path.
                    string fullPath = Path.Combine(Util.BLiveFolder, "download" + DateTime.Now.ToBinary() + ".zip");

                    using (var fileStream = File.Create(fullPath))
                    {
                        byte[] buffer = new byte[1024];
                        int numRead;
                        while ((numRead = httpStream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            fileStream.Write(buffer, 0, numRead);
                        }
                    }

                    // ExtractToDirectory throws an IOException when a target file already exists,
                    // so this relies on localDir having just been emptied or created.
                    ZipFile.ExtractToDirectory(fullPath, localDir);

                    try
                    {
                        File.Delete(fullPath);
                    }
                    catch (IOException)
                    { }
                }
                finally
                {
                    httpStream.Dispose();
                }

                //Gather the timestamps from the server and set them on the client files
                RemoteFileList remoteList = await getRemoteList();
                setFileTimeStamps(remoteList, localDir, project);

                masterFSTable = new Dictionary<string, FileEntry>();
                //Gather client file state in "masterFSTable"
                DirSearch(localDir, masterFSTable, true);
                Util.SaveMasterFSTable(masterFSTableName, masterFSTable);

                Console.WriteLine(" done.");
                return true;
            }
            catch (HttpRequestException)
            {
                return false;
            }
        }

        /// <summary>
        /// Posts the zip at fullPath to the project's ImportLocation with X-Xfer-Options:
        /// no-overwrite. On success the snapshot is rebuilt from the local folder and saved. A
        /// failed request prints FAILED and returns false, and the caller deletes the zip
        /// afterwards.
        /// </summary>
        private async Task<bool> setRemoteContents(string fullPath)
        {
            HttpClientHandler handler = new HttpClientHandler();
            handler.CookieContainer = cookieContainer;
            HttpClient client = new HttpClient(handler);

            UriBuilder uri = new UriBuilder();
            uri.Scheme = "https";
            uri.Host = serverInfo.Server;

            string path = project.ImportLocation;

            if (path.Contains("?"))
            {
                path = path.Substring(0, path.IndexOf("?"));
            }
            uri.Path = path;

            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, uri.Uri);
            httpRequestMessage.Headers.Add("Orion-Version", "1");
            httpRequestMessage.Headers.Add("X-Xfer-Options", "no-overwrite");

            Console.Write(string.Format("Initializing \"{0}\" with contents of \"{1}\"...", project.Name, localDir));

            using (var uploadFileStream = new FileStream(fullPath, FileMode.Open))
            {
                httpRequestMessage.Content = new StreamContent(uploadFileStream);

                try
                {
                    client.Timeout = TimeSpan.FromMinutes(15);
                    var httpResponseMessage = await client.SendAsync(httpRequestMessage);
                    httpResponseMessage.EnsureSuccessStatusCode();
                    Console.WriteLine(" done.");
                    uploadFileStream.Close();
                    masterFSTable = new Dictionary<string, FileEntry>();
                    //Gather client file state in "masterFSTable"
                    DirSearch(localDir, masterFSTable, true);
                    Util.SaveMasterFSTable(masterFSTableName, masterFSTable);
                    return true;
                }
                catch (HttpRequestException)
                {
                    Console.WriteLine(" FAILED.");
                    return false;
                }
            }
        }

        /// <summary>
        /// Copies each remote entry's LastModified, in milliseconds since the Unix epoch, onto the
        /// matching local file or directory. Entries that resolve outside localDir are skipped. A
        /// failure on one entry is ignored, so the rest still get their times. Returns false only
        /// for a null list.
        /// </summary>
        private bool setFileTimeStamps(RemoteFileList remoteList, string localDirLocation, FileMetadata project)
        {
            if (remoteList == null)
            {
                return false;
            }
            IList<FileList> files = remoteList.FileList;
            foreach (FileList file in files)
            {
                // The local path joins localDir with the part of Location after project.Location,
                // with separators swapped; the combined string is then unescaped.
                string fullPath = Uri.UnescapeDataString(Path.Combine(localDirLocation, file.Location.Substring(project.Location.Length).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)));

                if (!IsInsideLocalDir(fullPath, localDirLocation))
                {
                    continue;
                }

                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // LastModified is read as milliseconds; for example, 90000 gives a point 90
                // seconds after the epoch.
                DateTime utcTimeStamp = epoch.AddMilliseconds(Convert.ToDouble(file.LastModified));

                try
                {
                    // Get the file attributes for file or sub-directory.
                    FileAttributes attr = File.GetAttributes(fullPath);

                    // The attributes tell a directory from a file, because each kind needs its own
                    // setter.
                    if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                        Directory.SetLastWriteTimeUtc(fullPath, utcTimeStamp.ToLocalTime());
                    else
                        File.SetLastWriteTimeUtc(fullPath, utcTimeStamp.ToLocalTime());
                }
                catch (Exception)
                {
                }
            }
            return true;
        }

        /// <summary>
        /// Tests containment after normalizing both paths with GetFullPath, so '..' segments are
        /// resolved first. A single trailing separator is forced on both, so a sibling with a
        /// longer name does not pass. For example, base C:\a and path C:\ab\x give C:\a\ and
        /// C:\ab\x\, which do not match. C:\a\..\b resolves to C:\b\ and is rejected, while the
        /// base itself counts as inside. The comparison ignores case, and an invalid path gives
        /// false.
        /// </summary>
        private bool IsInsideLocalDir(string path, string baseDir)
        {
            try
            {
                string sep = Path.DirectorySeparatorChar.ToString();
                string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + sep;
                string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + sep;
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Empties a directory but keeps it, removing top-level files first and then each
        /// subdirectory recursively. Any exception stops it and returns false with part of the
        /// contents already gone; reconcileFS answers that by retrying.
        /// </summary>
        protected bool DeleteDirectoryContents(string path)
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            try
            {
                foreach (FileInfo file in dir.EnumerateFiles("*"))
                {
                    File.Delete(file.FullName);
                }

                foreach (DirectoryInfo directory in dir.EnumerateDirectories("*"))
                {
                    Directory.Delete(directory.FullName, true);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds an archive of everything under path, with entry names relative to path and
        /// separated by '/'. Directories are added first as entries ending in '/', so empty ones
        /// are kept. Top-level files follow, then the files of each subtree. Any
        /// UnauthorizedAccessException returns false and leaves the archive written so far at
        /// zipFile.
        /// </summary>
        protected bool zipAllFiles(string path, string zipFile)
        {
            // The trailing separator lets Substring(path.Length) cut names to relative form. For
            // example, path C:\p and file C:\p\src\a.c give the entry src/a.c.
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                path += Path.DirectorySeparatorChar;
            }

            DirectoryInfo d = new DirectoryInfo(path);

            using (FileStream stream = new FileStream(zipFile, FileMode.CreateNew))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                try
                {
                    foreach (string dir in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories))
                    {
                        archive.CreateEntry(dir.Substring(path.Length).Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.AltDirectorySeparatorChar);
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    if (debug)
                    {
                        Console.WriteLine("UnAuthSubDir: {0}", e.Message);
                    }
                    return false;
                }

                foreach (FileInfo file in d.EnumerateFiles("*"))
                {
                    try
                    {
                        archive.CreateEntryFromFile(file.FullName, file.FullName.Substring(path.Length).Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        if (debug)
                        {
                            Console.WriteLine("UnAuthFile: {0}", e.Message);
                        }
                        return false;
                    }
                }

                foreach (DirectoryInfo directory in d.EnumerateDirectories("*"))
                {
                    try
                    {
                        foreach (FileInfo file in directory.EnumerateFiles("*", SearchOption.AllDirectories))
                        {
                            try
                            {
                                archive.CreateEntryFromFile(file.FullName, file.FullName.Substring(path.Length).Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                            }
                            catch (UnauthorizedAccessException e)
                            {
                                if (debug)
                                {
                                    Console.WriteLine("UnAuthFile: {0}", e.Message);
                                }
                                return false;
                            }
                        }
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        if (debug)
                        {
                            Console.WriteLine("UnAuthSubDir: {0}", e.Message);
                        }
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Maps a full local path to a remote location. It cuts the localDir prefix, turns
        /// separators into '/', and escapes the rest with Uri.EscapeDataString. With relative true
        /// only the escaped part is returned; otherwise project.Location is prefixed.
        /// </summary>
        protected string LocalToRemote(string path, bool relative)
        {
            string escaped = Uri.EscapeDataString(path.Substring(localDir.Length).Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

            return relative ? escaped : project.Location + escaped;
        }

        /// <summary>
        /// Reverse mapping of a server location. It cuts project.Location, turns '/' into the
        /// platform separator and unescapes the rest. For example, project.Location /file/p/ and
        /// location /file/p/src/a%20b.txt give src\a b.txt on Windows, joined to localDir when
        /// relative is false.
        /// </summary>
        protected string RemoteToLocal(string location, bool relative)
        {
            string localRelative = Uri.UnescapeDataString(location.Substring(project.Location.Length).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));

            return relative ? localRelative : Path.Combine(localDir, localRelative);
        }

        /// <summary>
        /// Fills dict with relative keys for every file and directory under sDir. Returns false
        /// when sDir is missing or a file or folder under it cannot be read, so the result is then
        /// partial.
        /// </summary>
        private bool DirSearch(string sDir, Dictionary<string, FileEntry> dict, bool processSubDirs)
        {
            if (!Directory.Exists(sDir))
            {
                return false;
            }

            //iterate through all files in the directory that is provided
            try
            {
                // Keys are cut relative to localDir, not sDir. That makes recursive calls and
                // processDir's subtree scans produce keys comparable with masterFSTable.
                foreach (string currentFile in Directory.GetFiles(sDir))
                {
                    // A file that vanished between the listing and this check is skipped rather
                    // than failing the scan.
                    if (File.Exists(currentFile))
                    {
                        string ensureSHA = getSHA(currentFile);
                        // A file whose hash still fails after the retries fails the search, so
                        // that it does not look deleted locally to a diff of this result.
                        if (!ensureSHA.Equals(""))
                        {
                            // The value is the UTC write time in ToBinary form plus the SHA-1 hex.
                            // For example, localDir C:\p and file C:\p\src\a.c give the key
                            // src\a.c.
                            dict.Add(currentFile.Substring(localDir.Length + 1), new FileEntry(File.GetLastWriteTimeUtc(currentFile).ToBinary(), ensureSHA));
                        }
                        else
                        {
                            return false;
                        }
                    }
                }

                foreach (string dir in Directory.GetDirectories(sDir))
                {
                    // Directory keys get a trailing separator and sha "0". sendFile and
                    // receiveFile test that trailing separator with EndsWith to tell directories
                    // from files.
                    dict.Add(dir.Substring(localDir.Length + 1) + Path.DirectorySeparatorChar, new FileEntry(Directory.GetLastWriteTimeUtc(dir).ToBinary(), "0"));
                    // A failure anywhere in a subtree fails the whole search.
                    if (processSubDirs && !DirSearch(dir, dict, processSubDirs))
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a duplicate key from Add, leaves the result partial and
                // returns false.
                if (debug)
                {
                    Console.WriteLine(ex.Message);
                }
                return false;
            }
            return true;
        }


        /// <summary>
        /// The SHA-1 of the file as lowercase hex. Returns "" when the file cannot be read, which
        /// getSHA treats as a signal to retry.
        /// </summary>
        private string ComputeSHA(string path)
        {
            try
            {
                using (var sha1 = SHA1.Create())
                {
                    // The whole file is read into memory before hashing.
                    return ToHex(sha1.ComputeHash(File.ReadAllBytes(path)), false);
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Writes two hex digits per byte, lowercase unless asked otherwise; 0x0A becomes 0a, and a
        /// 20-byte SHA-1 gives 40 characters. Lowercase keeps receiveFile's stream hash comparable
        /// with getSHA's file hash.
        /// </summary>
        private string ToHex(byte[] bytes, bool upperCase)
        {
            StringBuilder result = new StringBuilder(bytes.Length * 2);

            for (int i = 0; i < bytes.Length; i++)
                result.Append(bytes[i].ToString(upperCase ? "X2" : "x2"));

            return result.ToString();
        }

        /// <summary>
        /// Diff for one poll. It first rescans the whole local tree and queues sends. It then
        /// compares the remote list with masterFSTable and queues receive events for remote
        /// deletes, adds and modifies. The queue is locked throughout and unlocked at the end. An
        /// empty remote list counts as the project being deleted and stops the run, returning with
        /// the queue still locked; a forbidden remote directory deletion stops it too.
        /// </summary>
        private void compareLocalRemote(RemoteFileList remoteFileList)
        {
            //diff remote list with local list to see if there are any changes.
            //If changes, then addFile

            dispatchQueue.SetLocked(true);
            //patrol local content
            processDir("", localDir, localDir);

            //flatten out remote list into local path list
            //use the same schema as our localFSTable BTW, for easier diff'ing
            Dictionary<string, FileEntry> newRemoteFSTable = new Dictionary<string, FileEntry>();

            IList<FileList> files = remoteFileList.FileList;
            // Remote entries are flattened into the same key form as the snapshot, so plain set
            // operations give the diff.
            foreach (FileList file in files)
            {
                bool isFile = !file.Location.EndsWith("/");
                newRemoteFSTable.Add(Uri.UnescapeDataString(file.Location.Substring(project.Location.Length)).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar), new FileEntry(Convert.ToInt64(file.LastModified), isFile ? file.SHA : "0"));
            }

            // If remote entry list is empty, stop synchronization
            if (files.Count == 0)
            {
                HandleEntireProjectDelete(false);
                return;
            }

            // Holding tableLock keeps sendFile and receiveFile from changing the snapshot
            // mid-diff.
            lock (tableLock)
            {
                // A key in the snapshot but gone remotely was deleted on the server, so it is
                // deleted locally. Locally added files are not in the snapshot yet, so they cannot
                // land in this list.
                List<string> deleteList = masterFSTable.Keys.Except(newRemoteFSTable.Keys).ToList();
                foreach (var file in deleteList)
                {
                    if (FORBIDDEN_DELETION_DIRS.Contains(file))
                    {
                        HandleForbiddenDirDelete(file);
                        return;
                    }
                    else if (dispatchQueue != null)
                        dispatchQueue.AddFile(new FileEvent(file, Path.Combine(localDir, file), FileEvent.txType.receive, FileEvent.eventType.delete));
                }

                List<string> createList = newRemoteFSTable.Keys.Except(masterFSTable.Keys).ToList();
                foreach (var file in createList)
                {
                    if (dispatchQueue != null)
                        dispatchQueue.AddFile(new FileEvent(file, Path.Combine(localDir, file), FileEvent.txType.receive, FileEvent.eventType.add));
                }

                //see if any other files have changed
                var modifyList = newRemoteFSTable.Where(entry => masterFSTable.ContainsKey(entry.Key) && !masterFSTable[entry.Key].Equals(entry.Value)).ToDictionary(entry => entry.Key, entry => entry.Value);
                foreach (var file in modifyList)
                {
                    if (dispatchQueue != null)
                        dispatchQueue.AddFile(new FileEvent(file.Key, Path.Combine(localDir, file.Key), FileEvent.txType.receive, FileEvent.eventType.modify));
                }
            }
            dispatchQueue.SetLocked(false);
        }

        /// <summary>
        /// Drains the shared queue, handing each event to sendFile or receiveFile and saving the
        /// snapshot after each one. With flush true it stops as soon as HasNext reports nothing
        /// pending, which the reconcile step relies on. With flush false it runs until the
        /// enumerator ends or shouldExit is set. The poll timer is paused around each transfer, so
        /// no new poll is scheduled meanwhile.
        /// </summary>
        private async Task processDispatchQueue(bool flush)
        {
            IEnumerator<FileEvent> queue = dispatchQueue.GetEnumerator();
            // In flush mode HasNext is checked before MoveNext, so the enumerator is not advanced
            // when nothing is pending.
            while ((!flush || dispatchQueue.HasNext()) && queue.MoveNext() && !shouldExit)
            {
                FileEvent current = queue.Current;
                if(current == null)
                {
                    continue;
                }

                if (current.txKind == FileEvent.txType.send)
                {
                    // Deletes always go ahead. An add or modify goes ahead only if the file or
                    // directory still exists, so one that vanished before its turn is dropped.
                    if (File.Exists(current.currentFile) || Directory.Exists(current.currentFile) || (!File.Exists(current.currentFile) && current.eType == FileEvent.eventType.delete))
                    {
                        // Pause folder watcher while sending remote updates
                        if (pollTimer != null)
                        {
                            pollTimer.Enabled = false;
                        }

                        await sendFile(current.fullPath, current.currentFile, current.eType);

                        Util.SaveMasterFSTable(masterFSTableName, masterFSTable);

                        // A deletion guard inside sendFile may have set shouldExit. allDone is set
                        // here because the poll timer that would otherwise do it is paused at this
                        // point.
                        if (shouldExit)
                        {
                            allDone.Set();
                        }

                        // Resume folder watcher after completing remote updates
                        if (pollTimer != null)
                        {
                            pollTimer.Enabled = true;
                        }
                    }
                }
                else if (current.txKind == FileEvent.txType.receive)
                {
                    // Pause folder watcher while receiving remote updates
                    if (pollTimer != null)
                    {
                        pollTimer.Enabled = false;
                    }

                    // Receive events have no existence check, since receiveFile itself creates,
                    // deletes or downloads the target.
                    await receiveFile(current.fullPath, current.currentFile, current.eType);

                    Util.SaveMasterFSTable(masterFSTableName, masterFSTable);

                    if (shouldExit)
                    {
                        allDone.Set();
                    }

                    // Resume folder watcher after completing remote updates
                    if (pollTimer != null)
                    {
                        pollTimer.Enabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Consumes WatchedFileCollection and turns each full path it yields into queue events.
        /// Each path locks the queue and restarts batchTimer, so the queue unlocks 500 ms after the
        /// last path of a burst. For example, paths at 0, 200 and 400 ms keep it locked until about
        /// 900 ms. A directory is rescanned with processDir, a file gets a modify send, and a path
        /// that no longer exists queues nothing here.
        /// </summary>
        private void installFileMonitor(string dir)
        {
            var allFiles = new WatchedFileCollection(dir);
            foreach (var fqfilepath in allFiles)
            {
                dispatchQueue.SetLocked(true);
                // Stop patch timer and restart
                batchTimer.Stop();
                batchTimer.Start();

                string createdFile = fqfilepath;
                bool isFile = File.Exists(fqfilepath);
                bool isDir = Directory.Exists(fqfilepath);

                if (isDir)
                {
                    if (!createdFile.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        createdFile += Path.DirectorySeparatorChar;
                    }
                }

                // Relative key from the watched root. With dir C:\p and C:\p\src\ the key is src\,
                // matching the snapshot's directory keys.
                string relativeSrc = createdFile.Substring(dir.Length + 1);

                if (isDir)
                {
                    processDir(relativeSrc, createdFile, dir);
                }
                else if (isFile)
                {
                    processFile(relativeSrc, createdFile, dir);
                }
            }
        }

        private void processFile(string relativePath, string fullPath, string localDir)
        {
            // Always queued as a modify send; sendFile later skips it if the SHA still matches the
            // snapshot.
            if (dispatchQueue != null)
                dispatchQueue.AddFile(new FileEvent(relativePath, fullPath, FileEvent.txType.send, FileEvent.eventType.modify));
        }

        /// <summary>
        /// Retries ComputeSHA up to 10 times, 100 ms apart, while it returns "". For example, a
        /// file locked for 250 ms fails at 0, 100 and 200 ms and hashes on the fourth try, at about
        /// 300 ms. After ten failures "" is returned, which DirSearch treats as a failed scan.
        /// </summary>
        private string getSHA(string currentFile)
        {
            string newSHA = "";

            int maxTry = 10, currentTry = maxTry;
            do
            {
                if (currentTry != maxTry)
                {
                    if (debug)
                    {
                        Console.WriteLine("BAD HASH Trying again!");
                    }
                    Thread.Sleep(100);
                }
                currentTry--;
                newSHA = ComputeSHA(currentFile);
            }
            while (newSHA.Equals("") && currentTry > 0);

            return newSHA;
        }

        /// <summary>
        /// Rescans one subtree against masterFSTable; relativePath is its key and fullPath its
        /// location on disk. It queues adds for new keys, deletes for missing keys near the top of
        /// the subtree, and modify events through processFile for changed entries. A failed scan
        /// queues nothing, so a partial read never turns into deletes.
        /// </summary>
        private void processDir(string relativePath, string fullPath, string localDir)
        {
            // walk fs, inserting changed entries into event queue -- no sending here
            lock (tableLock)
            {
                //stash current fs snapshot here. check for added & modified files
                Dictionary<string, FileEntry> currentFS = new Dictionary<string, FileEntry>();
                if (!DirSearch(fullPath, currentFS, true))
                {
                    return;
                }

                //get list of stuff to send to remote (added local stuff)
                var toAdd = currentFS.Keys.Except(masterFSTable.Keys);
                foreach (var file in toAdd)
                {
                    if (dispatchQueue != null)
                        dispatchQueue.AddFile(new FileEvent(file, Path.Combine(localDir, file), FileEvent.txType.send, FileEvent.eventType.add));
                }

                //get list of stuff to send to remote (deleted local stuff)
                var subsetKeys = masterFSTable.Keys.Where(currentKey => currentKey.StartsWith(relativePath) && currentKey.Length > relativePath.Length);
                // subsetKeys holds the snapshot keys strictly under relativePath. StartsWith with
                // "" matches every key, so the root call covers the whole snapshot.
                var toDelete = subsetKeys.Except(currentFS.Keys);
                // Keep only entries at most one level below the given path
                var deletedDirs = toDelete.Where(folder => folder.Split(Path.DirectorySeparatorChar).Length <= relativePath.Split(Path.DirectorySeparatorChar).Length + 1);
                // The depth filter counts separator-split parts. With relativePath "" the limit is
                // 2, so a.txt (1), src\ (2) and src\a.txt (2) are queued, but src\sub\ (3) is not.
                // Deeper keys under a deleted directory are covered by its delete, which in
                // sendFile drops the whole subtree from the snapshot.
                foreach (var file in deletedDirs.ToList())
                {
                    if (dispatchQueue != null)
                        dispatchQueue.AddFile(new FileEvent(file, Path.Combine(localDir, file), FileEvent.txType.send, FileEvent.eventType.delete));
                }

                //get modified list
                var toModify = currentFS.Where(entry => masterFSTable.ContainsKey(entry.Key) && !masterFSTable[entry.Key].Equals(entry.Value));
                // Changed entries go through processFile, so they are queued as modify sends even
                // when the key is a directory.
                foreach (KeyValuePair<string, FileEntry> pair in toModify)
                {
                    processFile(pair.Key, Path.Combine(localDir, pair.Key), localDir);
                }
            }
        }

        /// <summary>
        /// Symbol shown in verbose transfer lines, after &gt; for sends and &lt; for receives.
        /// </summary>
        private string getChangeType(FileEvent.eventType eType)
        {
            switch (eType)
            {
                case FileEvent.eventType.add:
                    return "+";
                case FileEvent.eventType.delete:
                    return "-";
                case FileEvent.eventType.modify:
                    return "*";
                default:
                    return "?";
            }
        }

        /// <summary>
        /// Creates one remote directory by POSTing to its parent, with the new name in the Slug
        /// header and X-Create-Options: no-overwrite. relativePath must end with a separator. On
        /// success the key is added to masterFSTable with the local directory's write time and sha
        /// "0".
        /// </summary>
        private async Task<bool> createNewRemoteDir(string relativePath, string fullPath)
        {
            HttpClientHandler handler = new HttpClientHandler();
            handler.CookieContainer = cookieContainer;

            HttpClient client = new HttpClient(handler);

            UriBuilder uri = new UriBuilder();
            uri.Scheme = "https";
            uri.Host = serverInfo.Server;

            //Remove the last path delimiter and get the last path element to be the new dir name
            int newIndex = relativePath.LastIndexOf(Path.DirectorySeparatorChar, relativePath.Length - 2) + 1;
            string lastElement = relativePath.Substring(newIndex, relativePath.Length - 1 - newIndex);

            uri.Path = project.Location + Uri.EscapeDataString(relativePath.Substring(0, newIndex).Replace("\\", "/"));

            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, uri.Uri);
            httpRequestMessage.Headers.Add("Orion-Version", "1");
            httpRequestMessage.Headers.Add("X-Create-Options", "no-overwrite");
            httpRequestMessage.Headers.Add("Slug", lastElement);
            httpRequestMessage.Content = new StringContent(JsonConvert.SerializeObject(new DirectoryCreate(lastElement, "0", "true")));

            try
            {
                client.Timeout = TimeSpan.FromMinutes(1);
                var httpResponseMessage = await client.SendAsync(httpRequestMessage);
                httpResponseMessage.EnsureSuccessStatusCode();

                lock (tableLock)
                {
                    masterFSTable.Add(relativePath, new FileEntry(Directory.GetLastWriteTimeUtc(fullPath).ToBinary(), "0"));
                }
            }
            catch (HttpRequestException e)
            {
                if (verbose)
                {
                    Console.WriteLine(" FAILED");
                }
                if (debug)
                {
                    Console.WriteLine("Problem " + e.ToString());
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Pushes one local change to the server and updates masterFSTable on success. A new
        /// directory goes through createNewRemoteDir, a file add or modify is a PUT, and a delete
        /// is a DELETE. Under tableLock it first drops events with nothing to do and applies the
        /// deletion guards. Returns true only when the server accepted the change.
        /// </summary>
        private async Task<bool> sendFile(string relativePath, string fullPath, FileEvent.eventType eType)
        {
            bool isDirectory = relativePath.EndsWith(Path.DirectorySeparatorChar.ToString());

            lock (tableLock)
            {
                // Determine if file/folder has been deleted on remote or if contents of file/folder have been changed
                if (eType == FileEvent.eventType.delete && !masterFSTable.ContainsKey(relativePath))
                {
                    // Nothing was synced under this key, so there is nothing to delete remotely.
                    return false;
                }
                else if (eType != FileEvent.eventType.delete || !masterFSTable.ContainsKey(relativePath))
                {
                    // Adds and modifies of a known key are skipped when the current SHA equals the
                    // stored one; a directory's SHA is "0", so an unchanged known directory is
                    // never re-sent. After an upload the stored value is the server's ETag, so
                    // this skip applies only while that ETag equals the local SHA-1 hex.
                    if (masterFSTable.ContainsKey(relativePath))
                    {
                        string currentSHA = isDirectory ? "0" : getSHA(fullPath);

                        if (masterFSTable[relativePath].sha.Equals(currentSHA))
                        {
                            return false;
                        }
                    }
                }

                // Do not alow deletion restricted directories (branches, screen sessions, build details, etc.)
                if (eType == FileEvent.eventType.delete && !isOverwriteRemote && FORBIDDEN_DELETION_DIRS.Contains(relativePath))
                {
                    // This stops the whole run rather than only skipping the event.
                    HandleForbiddenDirDelete(relativePath);
                    return false;
                }

                // Do not allow deleting all projects unless overwriting
                if (eType == FileEvent.eventType.delete && !isOverwriteRemote && HandleEntireProjectDelete())
                {
                    // HandleEntireProjectDelete is evaluated only for deletes. It stops the run
                    // when localDir is missing or empty, so emptying the folder does not wipe the
                    // remote project.
                    return false;
                }
            }

            if (verbose)
            {
                Console.Write("> " + getChangeType(eType) + " " + relativePath + "...");
            }


            // New directories are created by a POST to their parent rather than a PUT to their own
            // location.
            if ((eType == FileEvent.eventType.add) && isDirectory)
            {
                bool status = await createNewRemoteDir(relativePath, fullPath);
                if (verbose && status)
                {
                    Console.WriteLine(" OK");
                }
                return status;
            }

            HttpClientHandler handler = new HttpClientHandler();
            handler.CookieContainer = cookieContainer;
            HttpClient client = new HttpClient(handler);

            UriBuilder uri = new UriBuilder();
            uri.Scheme = "https";
            uri.Host = serverInfo.Server;

            // Backslashes are turned into '/' first, and the key is then escaped as one data
            // string.
            uri.Path = project.Location + Uri.EscapeDataString(relativePath.Replace("\\", "/"));

            if ((eType == FileEvent.eventType.add) || (eType == FileEvent.eventType.modify))
            {
                var httpRequestMessage = new HttpRequestMessage(HttpMethod.Put, uri.Uri);
                httpRequestMessage.Headers.Add("Orion-Version", "1");
                try
                {
                    //Write out the stream in binary format
                    using (FileStream uploadFileStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                    {
                        httpRequestMessage.Content = new StreamContent(uploadFileStream);

                        try
                        {
                            client.Timeout = TimeSpan.FromMinutes(15);
                            var httpResponseMessage = await client.SendAsync(httpRequestMessage);
                            httpResponseMessage.EnsureSuccessStatusCode();

                            uploadFileStream.Close();

                            string responseString = await httpResponseMessage.Content.ReadAsStringAsync();
                            FileMetadata fileMetadata = JsonConvert.DeserializeObject<FileMetadata>(responseString);

                            lock (tableLock)
                            {
                                if (masterFSTable.ContainsKey(relativePath))
                                {
                                    // The sha slot now holds the server's ETag rather than a local
                                    // hash. Directory.GetLastWriteTimeUtc also works for files, so
                                    // it yields the file's own write time.
                                    masterFSTable[relativePath] = new FileEntry(Directory.GetLastWriteTimeUtc(fullPath).ToBinary(), fileMetadata.ETag);
                                }
                                else
                                {
                                    masterFSTable.Add(relativePath, new FileEntry(Directory.GetLastWriteTimeUtc(fullPath).ToBinary(), fileMetadata.ETag));
                                }
                            }

                            if (verbose)
                            {
                                Console.WriteLine(" OK");
                            }
                            return true;
                        }
                        catch (HttpRequestException e)
                        {
                            if (verbose)
                            {
                                Console.WriteLine(" FAILED");
                            }
                            if (debug)
                            {
                                Console.WriteLine("Problem " + e.ToString());
                            }
                            return false;
                        }
                    }
                }
                catch (System.IO.FileNotFoundException)
                {
                    // The file disappeared between queuing and opening; the event is dropped and
                    // the snapshot left unchanged.
                    if (verbose)
                    {
                        Console.WriteLine(" FAILED");
                    }
                    if (debug)
                    {
                        Console.WriteLine("nothing to do -- FILE VANISHED");
                    }
                    return false;
                }
            }
            else
            {
                // A single DELETE on the key's location; for a directory, the snapshot then loses
                // the key and everything under it.
                var httpRequestMessage = new HttpRequestMessage(HttpMethod.Delete, uri.Uri);
                httpRequestMessage.Headers.Add("Orion-Version", "1");

                try
                {
                    client.Timeout = TimeSpan.FromMinutes(15);
                    var httpResponseMessage = await client.SendAsync(httpRequestMessage);
                    httpResponseMessage.EnsureSuccessStatusCode();

                    lock (tableLock)
                    {
                        // Prefix removal drops the item and, for a directory key ending in a
                        // separator, its whole subtree; a file drops only its own key.
                        masterFSTable = masterFSTable.Where(pair => isDirectory ? !pair.Key.StartsWith(relativePath) : pair.Key != relativePath).ToDictionary(pair => pair.Key, pair => pair.Value);
                    }
                    if (verbose)
                    {
                        Console.WriteLine(" OK");
                    }
                    return true;
                }
                catch (HttpRequestException e)
                {
                    if (verbose)
                    {
                        Console.WriteLine(" FAILED");
                    }
                    if (debug)
                    {
                        Console.WriteLine("Problem " + e.ToString());
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Reports the blocked deletion and sets shouldExit. Every caller in this class returns
        /// right after, so nothing more is queued or sent in that pass.
        /// </summary>
        private void HandleForbiddenDirDelete(string file)
        {
            Console.WriteLine(string.Format("\nSynchronization stopped due to: \"{0}\" directory deletion.\n\nTo replace the remote project workspace with the contents of the\nlocal directory use --overwriteremote.\n\nTo replace the local directory with the contents of the remote\nproject workspace use --overwritelocal.\n", file));
            shouldExit = true;
        }

        /// <summary>
        /// With local true it stops the run only when localDir is missing or empty. With local
        /// false, used for an empty remote list, it always stops. It prints advice for whichever
        /// side was emptied and returns whether it stopped the run.
        /// </summary>
        private bool HandleEntireProjectDelete(bool local = true)
        {
            if (!local || !Directory.Exists(localDir) || Directory.GetFileSystemEntries(localDir).Length == 0)
            {
                if (local)
                {
                    Console.WriteLine("\nSynchronization stopped due to: entire directory deletion.\n\nTo replace the remote project workspace with the contents of the\nlocal directory use --overwriteremote.\n\nTo replace the local directory with the contents of the remote\nproject workspace use --overwritelocal.");
                }
                else
                {
                    Console.WriteLine("\nSynchronization stopped due to: entire project deletion.\n\nTo replace the local directory with the contents of the remote\nproject workspace use --overwritelocal.\n\nTo replace the remote project workspace with the contents of the\nlocal directory use --overwriteremote.\n");
                }
                shouldExit = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies one remote change locally and records the result in masterFSTable: it creates a
        /// directory, deletes a file or directory, or downloads a file. Paths outside localDir are
        /// refused before anything is touched. IO errors print the message and set shouldExit,
        /// while an HTTP failure only returns false.
        /// </summary>
        private async Task<bool> receiveFile(string relativePath, string fullPath, FileEvent.eventType eType)
        {

            if (verbose)
            {
                Console.Write("< " + getChangeType(eType) + " " + relativePath + "...");
            }

            // Keys come from server locations after unescaping, so a name with .. segments could
            // point outside the folder; such events are dropped.
            if (!IsInsideLocalDir(fullPath, localDir))
            {
                if (verbose)
                {
                    Console.WriteLine(" FAILED");
                }
                return false;
            }

            if (eType == FileEvent.eventType.add)
            {
                // Only a key ending in a separator is created as a directory; an add for a file
                // falls through to the download below.
                if (relativePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    lock (tableLock)
                    {
                        try
                        {
                            Directory.CreateDirectory(fullPath);
                            if (verbose)
                            {
                                Console.WriteLine(" OK");
                            }
                            masterFSTable.Add(relativePath, new FileEntry(Directory.GetLastWriteTimeUtc(fullPath).ToBinary(), "0"));
                        }
                        catch (System.IO.IOException e)
                        {
                            Console.WriteLine(e.Message);
                            shouldExit = true;
                            return false;
                        }
                    }

                    return true;
                }
            }

            if (eType == FileEvent.eventType.delete)
            {
                lock (tableLock)
                {
                    try
                    {
                        // Delete a local folder removed on the remote
                        if (fullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            if (Directory.Exists(fullPath))
                            {
                                Directory.Delete(fullPath, true);
                            }
                            // Drops the directory key and every key under it, matching what the
                            // recursive Directory.Delete removed.
                            masterFSTable = masterFSTable.Where(pair => !pair.Key.StartsWith(relativePath)).ToDictionary(pair => pair.Key, pair => pair.Value);
                        }
                        // Delete a local file removed on the remote
                        else
                        {
                            if (File.Exists(fullPath))
                            {
                                File.Delete(fullPath);
                            }
                            // A file key is removed even if the file was already gone locally.
                            masterFSTable.Remove(relativePath);
                        }
                    }
                    catch (System.IO.IOException e)
                    {
                        Console.WriteLine(e.Message);
                        shouldExit = true;
                        return false;
                    }
                }
                if (verbose)
                {
                    Console.WriteLine(" OK");
                }
                return true;
            }

            HttpClientHandler handler = new HttpClientHandler();
            handler.CookieContainer = cookieContainer;

            HttpClient client = new HttpClient(handler);

            UriBuilder uri = new UriBuilder();
            uri.Scheme = "https";
            uri.Host = serverInfo.Server;
            uri.Path = project.Location + Uri.EscapeDataString(relativePath.Replace("\\", "/"));

            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, uri.Uri);
            httpRequestMessage.Headers.Add("Orion-Version", "1");

            try
            {
                client.Timeout = TimeSpan.FromMinutes(15);
                var httpResponseMessage = await client.SendAsync(httpRequestMessage);
                httpResponseMessage.EnsureSuccessStatusCode();

                //Need to make sure the directory/path already exists
                DirectoryInfo d = System.IO.Directory.GetParent(fullPath);

                // The parent is created first, because File.Create fails when the directory is
                // absent.
                if (!d.Exists)
                {
                    Directory.CreateDirectory(d.FullName);
                }

                var httpStream = await httpResponseMessage.Content.ReadAsStreamAsync();

                try
                {
                    // The file is written and hashed under tableLock, so scans and other table
                    // updates wait until the whole file is on disk.
                    lock (tableLock)
                    {
                        using (SHA1 sha1 = SHA1.Create())
                        {
                            using (var fileStream = File.Create(fullPath))
                            {
                                byte[] buffer = new byte[1024];
                                int numRead;
                                while ((numRead = httpStream.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    fileStream.Write(buffer, 0, numRead);
                                    // Hashing while copying avoids re-reading the file;
                                    // TransformFinalBlock with zero bytes then completes the hash.
                                    sha1.TransformBlock(buffer, 0, numRead, buffer, 0);
                                }

                                sha1.TransformFinalBlock(buffer, 0, 0);
                            }

                            // Stored in the same lowercase hex as getSHA, so a later modify event
                            // for this unchanged file matches in sendFile and is not uploaded
                            // back.
                            string currentSHA = ToHex(sha1.Hash, false);

                            if (masterFSTable.ContainsKey(relativePath))
                            {
                                masterFSTable[relativePath] = new FileEntry(File.GetLastWriteTimeUtc(fullPath).ToBinary(), currentSHA);
                            }
                            else
                            {
                                masterFSTable.Add(relativePath, new FileEntry(File.GetLastWriteTimeUtc(fullPath).ToBinary(), currentSHA));
                            }
                        }
                    }
                }
                finally
                {
                    httpStream.Dispose();
                }
                if (verbose)
                {
                    Console.WriteLine(" OK");
                }
                return true;
            }
            catch (HttpRequestException e)
            {
                if (verbose)
                {
                    Console.WriteLine(" FAILED");
                }
                if (debug)
                {
                    Console.WriteLine("Problem " + e.ToString());
                }
                return false;
            }
            catch (System.IO.IOException e)
            {
                // A local write failure ends the run, and the method returns false below.
                Console.WriteLine(e.Message);
                shouldExit = true;
            }
            return false;
        }

        /// <summary>
        /// For the project argument, a -d directory already in syncTable supplies its stored
        /// project id instead of deferring to the base collection. The lookup key is the full path
        /// with trailing separators trimmed and lowercased, and the directory must still exist.
        /// </summary>
        protected override string CollectArgument(int index)
        {
            if (index == 0)
            {
                string dir = Options["d"].Value;
                dir = Path.GetFullPath(dir);
                dir = dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string target = dir.ToLower();

                if (Directory.Exists(dir) && syncTable.ContainsKey(target))
                {
                    return syncTable[target];
                }
            }

            return base.CollectArgument(index);
        }

        protected override string Usage()
        {
            // Verbatim string, so each doubled quote in the help text prints as a single quote.
            return
                @"bl sync

NAME:
   sync – Synchronizes the contents of a Blue DevOps Services ‘project’ with a
          local ‘directory’. Remains running until ""q"" is pressed and optionally
          shows a log of all file and application state changes

ALIAS:
   s

USAGE:
   bl sync [PROJECT_NAME] [-d LOCAL_DIRECTORY] [--overwritelocal]
           [--overwriteremote] [--verbose]

EXAMPLE:
   bl sync (if current directory is an existing sync target, begins
           synchronization with associated project)

   bl sync (if current directory is empty and not an existing sync target
           prompts for PROJECT_NAME)

   bl sync (if current directory is not empty and not an existing sync target
           then prompts as to whether to overwrite local or remote

   bl sync myproject (equivalent to: bl sync ""alias | myproject"" where alias
           is the Bluemix DevOps Services alias for the logged in IBM id

   bl sync ""my pro ject"" (use quotes for spaces)

   bl sync myproject –d  myfolder (synchronize myproject with the myfolder
           directory)


ARGUMENTS:
   PROJECT_NAME       project name in the form ""alias | projectname"" or
                      just projectname, if the project is owned by the logged
                      in user.

OPTIONS:
   -d                 local directory path, defaults to current folder ""."")
   --overwritelocal   overwrite local directory with contents of project
   --overwriteremote  overwrite project with contents of local directory
   --verbose          outputs verbose logging
";
        }

        /// <summary>
        /// Synchronize is async void and returns at its first await, so this thread blocks on
        /// allDone until some path ends the run.
        /// </summary>
        protected override void Execute()
        {
            Synchronize();
            allDone.WaitOne();
            Console.WriteLine();
        }

        /// <summary>
        /// Resolves the project and target directory, checks the directory against syncTable, saves
        /// the mapping and starts DoSync. A missing project, conflicting flags or a refused
        /// confirmation set allDone so Execute returns.
        /// </summary>
        async void Synchronize()
        {
            // Windows uses the native handler. Elsewhere Ctrl+C is cancelled, so the process stays
            // alive while shutdown proceeds through shouldExit.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                SetConsoleCtrlHandler(controlHandler = new HandlerRoutine(OnConsoleCtrl), true);
            else
                Console.CancelKeyPress += (s, e) => e.Cancel = OnConsoleCtrl(0);

            FileMetadata project = await LoadProjects();

            if (project == null)
            {
                allDone.Set();
            }
            else
            {
                isOverwriteLocal = "true".Equals(Options["overwritelocal"].Value);
                isOverwriteRemote = "true".Equals(Options["overwriteremote"].Value);

                // Both overwrite modes cannot apply at once, because reconcileFS acts on only one
                // of them.
                if (isOverwriteLocal && isOverwriteRemote) {
                    Console.WriteLine("You can only specify one overwrite flag at a time.\n");
                    allDone.Set();
                    return;
                }

                bool isOverwrite = isOverwriteRemote || isOverwriteLocal;

                string dir = Path.GetFullPath(Options["d"].Value);
                dir = dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                dir = Util.GetLongPathName(Path.GetFullPath(dir));

                // syncTable keys are lowercased paths, so lookups ignore case.
                string target = dir.ToLower();

                bool proceed = true;

                if (syncTable.ContainsKey(target))
                {
                    // A folder previously synced with another project is remapped to this one.
                    // Confirmation is asked only when the folder has content and no overwrite flag
                    // was given. The new mapping reaches disk only if the user proceeds.
                    if (!syncTable[target].Equals(project.Id))
                    {
                        if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length > 0 && !isOverwrite)
                        {
                            string confirmation = string.Format("The destination directory:\n\n    {0}\n\nis not empty and was being synchronized with another project:\n\n    {1}.\n", dir, syncTable[target]);
                            proceed = ShouldContinue(confirmation);
                        }

                        syncTable[target] = project.Id;
                    }
                }
                else
                {
                    // "No-overwrite" semantics
                    if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length > 0 && !isOverwrite)
                    {
                        // Without an overwrite flag, a non-empty new folder goes through
                        // reconcileFS's diff with an empty saved snapshot, so its contents count
                        // as local adds.
                        string confirmation = string.Format("The destination directory:\n\n    {0}\n\nis not empty (local contents will be sent to the remote).\n", dir);
                        proceed = ShouldContinue(confirmation);
                    }

                    syncTable.Add(target, project.Id);
                }

                if (proceed)
                {
                    Util.SaveDirProjTable(syncTable);
                    // DoSync is not awaited; it signals the end of the run through allDone.
                    DoSync(dir, project);
                }
                else
                {
                    allDone.Set();
                }
            }
        }

        /// <summary>
        /// Asks until the answer is y or n in either case; a null from CollectOption ends with
        /// false.
        /// </summary>
        protected bool ShouldContinue(string message)
        {
            Console.WriteLine(message);
            string response = "";
            string normalizedResponse = "";

            do
            {
                response = CollectOption("Do you want to continue? [Y or N] ", false);

                if (response == null)
                {
                    return false;
                }

                normalizedResponse = response.ToLower();
            }
            while (!normalizedResponse.Equals("y") && !normalizedResponse.Equals("n"));

            return normalizedResponse.Equals("y");
        }

        /// <summary>
        /// Treats Ctrl+C and similar events like 'q'. It sets shouldExit and shrinks the poll
        /// interval, so OnTimedEvent runs soon and sets allDone. Returning true marks the event as
        /// handled, which keeps the process from terminating at once.
        /// </summary>
        private bool OnConsoleCtrl(int ctrlType)
        {
            shouldExit = true;
            if (pollTimer != null)
            {
                pollTimer.Interval = 10;
            }
            Console.Write("Exiting...");
            return true;
        }

        /// <summary>
        /// List of local subdirectories guarded against deletion to preserve working
        /// environment during remote --> local synchronization operations
        /// </summary>
        private static List<string> FORBIDDEN_DELETION_DIRS = new List<string> { ".git", ".jazz3", ".jazz4", ".jazz5", ".jazzShed" }.Select(d => d + Path.DirectorySeparatorChar).ToList();
    }
}
