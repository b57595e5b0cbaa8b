/*
 * Holds pending file events in arrival order for a consumer that enumerates them, blocking until
 * events arrive. Producers call AddFile, which drops an event whose path is already pending or
 * lies under a pending directory delete, and blanks pending events under a newly added directory
 * delete. SetLocked pauses and resumes consumers. Enumeration runs on the one shared inner queue
 * and yields null for blanked events.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace bmLiveSync
{
    /// <summary>
    /// Collection of file events, ordered by occurrence
    /// </summary>
    public sealed class DispatchQueue : IEnumerable<FileEvent>
    {
        /// <summary>
        /// The semaphore counts queued events; set maps each pending path to its event, or to null
        /// once a later directory delete covers it.
        /// </summary>
        private class FileQueue : IDisposable
        {
            // signals the queue for an event to process
            private readonly SemaphoreSlim semaphore = new SemaphoreSlim(0);

            // ordered set of events
            private readonly ConcurrentQueue<FileEvent> queue = new ConcurrentQueue<FileEvent>();

            // tracks no repeated events
            private readonly ConcurrentDictionary<string, FileEvent> set = new ConcurrentDictionary<string, FileEvent>();

            private bool locked = false;
            private object enableLock = new Object();

            public bool GetFile(out FileEvent fileEvent)
            {
                fileEvent = null;
                semaphore.Wait();

                lock (enableLock)
                {
                    // Re-checked in a loop because PulseAll wakes every waiter, and the flag can
                    // be set again before this thread runs.
                    while (locked)
                    {
                        Monitor.Wait(enableLock);
                    }
                }

                bool result = queue.TryDequeue(out fileEvent);
                FileEvent path;
                set.TryRemove(fileEvent.currentFile, out path);
                // A null entry means a later directory delete covered this path, so the caller
                // gets true with a null event. For example, a pending modify of a/b.txt followed
                // by a delete of a/ yields null, then the a/ delete.
                if (path == null) // blanked out earlier
                {
                    fileEvent = null;
                }

                return result;
            }

            public Boolean HasNext()
            {
                return queue.Count != 0;
            }

            public void SetLocked(bool locked)
            {
                lock (enableLock)
                {
                    this.locked = locked;
                    Monitor.PulseAll(enableLock);
                }
            }

            public void AddFile(FileEvent fileEvent)
            {
                // An event for a path that is already pending is dropped, whatever its type.
                if (!set.ContainsKey(fileEvent.currentFile))
                {
                    foreach (KeyValuePair<string, FileEvent> f in set)
                    {
                        if (f.Value != null)
                        {
                            // Paths ending in the separator are directories. A new event under a
                            // pending directory delete is dropped, and a new directory delete
                            // blanks the pending events beneath it without taking them out of the
                            // queue.
                            if (f.Value.eType == FileEvent.eventType.delete
                                && f.Value.currentFile.EndsWith(Path.DirectorySeparatorChar.ToString())
                                && fileEvent.currentFile.StartsWith(f.Value.currentFile))
                            {
                                return;
                            }
                            else if (fileEvent.eType == FileEvent.eventType.delete
                                && fileEvent.currentFile.EndsWith(Path.DirectorySeparatorChar.ToString())
                                && f.Value.currentFile.StartsWith(fileEvent.currentFile))
                            {
                                set[f.Key] = null;
                            }
                        }
                    }

                    set.TryAdd(fileEvent.currentFile, fileEvent);
                    queue.Enqueue(fileEvent);
                    semaphore.Release();
                }
            }

            public void Dispose()
            {
                semaphore.Dispose();
            }
        }

        /// <summary>
        /// workaround for max IEnumerator depth
        /// </summary>
        private FileQueue q;

        public DispatchQueue()
        {
            q = new FileQueue();
        }

        public void SetLocked(bool locked)
        {
            this.q.SetLocked(locked);
        }

        public void AddFile(FileEvent fileEvent)
        {
            this.q.AddFile(fileEvent);
        }

        public Boolean HasNext()
        {
            return this.q.HasNext();
        }

        public IEnumerator<FileEvent> GetEnumerator()
        {
            // Ending the loop or disposing the enumerator disposes the shared queue's semaphore.
            using (q)
            {
                FileEvent fileName;
                while (q.GetFile(out fileName))
                {
                    yield return fileName;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
