/*
 * Turns file system changes under a directory into a blocking sequence of paths. Each enumeration
 * creates its own queue and a FileSystemWatcher over the whole subtree. Watcher callbacks add
 * normalized paths, using the parent directory for anything other than a content change. The
 * enumerator yields the paths in arrival order and skips a path that is already waiting. The
 * watcher and queue live only as long as that enumeration.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace bmLiveSync
{
    public sealed class WatchedFileCollection : IEnumerable<string>
    {
        private class FileQueue : IDisposable {
            private readonly SemaphoreSlim semaphore = new SemaphoreSlim(0);
            private readonly ConcurrentQueue<string> queue = new ConcurrentQueue<string>();
            /// <summary>
            /// Holds the paths now waiting in the queue. A path is removed on dequeue, so it can be
            /// queued again after it is handed out.
            /// </summary>
            private readonly ConcurrentDictionary<string, string> set = new ConcurrentDictionary<string, string>();

            public bool GetFile(out string fileName) {
                fileName = null;
                semaphore.Wait();
                bool result = queue.TryDequeue(out fileName);
                string path;
                set.TryRemove(fileName, out path);
                return result;
            }

            public void AddFile(object source, FileSystemEventArgs e)
            {
                string normalizedPath = Util.GetLongPathName(e.FullPath);

                // Pick up the directory containing the file just changed.
                if (e.ChangeType != WatcherChangeTypes.Changed) {
                    // For example, creating C:\w\a\b.txt queues C:\w\a, while a Changed event on
                    // that file queues the file path itself.
                    normalizedPath = normalizedPath.Substring(0, normalizedPath.LastIndexOf(Path.DirectorySeparatorChar));
                }

                if (!set.ContainsKey(normalizedPath)) {
                    set.TryAdd(normalizedPath, normalizedPath);
                    queue.Enqueue(normalizedPath);
                    semaphore.Release();
                }
            }

            public void Dispose() {
              semaphore.Dispose();
            }
        }
    
        private string dir;
        
        public WatchedFileCollection(string dir) {
            this.dir = dir;
            // The directory is checked only here; the watcher is created when enumeration begins.
            if (! Directory.Exists(dir)) {
                throw new ArgumentException(String.Format("'{0}' does not exist.", dir));
            }
        }
        
        public IEnumerator<string> GetEnumerator() {
            // Dispose to clean up the semaphore, after the watcher that releases it has stopped.
            using (FileQueue q = new FileQueue()) {
                // Dispose to clean up FS Watcher.
                using (FileSystemWatcher watcher = new FileSystemWatcher(dir)) {
                    watcher.NotifyFilter = ( NotifyFilters.FileName
                                           | NotifyFilters.DirectoryName
                                           | NotifyFilters.LastWrite
                                           );
                    watcher.Changed += new FileSystemEventHandler(q.AddFile);
                    watcher.Created += new FileSystemEventHandler(q.AddFile);
                    watcher.Deleted += new FileSystemEventHandler(q.AddFile);
                    // Renamed reaches the same handler because RenamedEventArgs derives from
                    // FileSystemEventArgs, and it queues the parent of the new path.
                    watcher.Renamed += new RenamedEventHandler(q.AddFile);
                    watcher.EnableRaisingEvents = true;
                    watcher.IncludeSubdirectories = true;

                    string fileName;
                    // Each MoveNext blocks until a watcher callback releases the semaphore.
                    while (q.GetFile(out fileName)) {
                        yield return fileName;
                    }
                }
            }
        }
        
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
