/*
 * Calls bmLiveSync types directly in the test process, with no server: how DispatchQueue drops
 * repeated events and work beneath a folder being deleted, and how FileEntry compares and hashes.
 */
using bmLiveSync;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace bl.Tests
{
    public class RulesTests
    {
        static FileEvent Event(string path, FileEvent.eventType type)
        {
            // Every event is a send; the first argument is what the test later reads back as
            // fullPath, and the second puts the same path under /sync/.
            return new FileEvent(path, "/sync/" + path, FileEvent.txType.send, type);
        }

        static List<FileEvent> Drain(DispatchQueue queue)
        {
            var result = new List<FileEvent>();
            // Stops when HasNext reports nothing waiting as well as at the enumerator's end;
            // blanked entries come back as null.
            IEnumerator<FileEvent> events = queue.GetEnumerator();
            while (queue.HasNext() && events.MoveNext())
            {
                result.Add(events.Current);
            }
            return result;
        }

        [Fact]
        public void TheDispatchQueueDropsRepeatsAndWorkUnderAFolderBeingDeleted()
        {
            string sep = Path.DirectorySeparatorChar.ToString();
            var queue = new DispatchQueue();
            queue.AddFile(Event("a.txt", FileEvent.eventType.modify));
            queue.AddFile(Event("a.txt", FileEvent.eventType.modify));
            queue.AddFile(Event("dir" + sep + "b.txt", FileEvent.eventType.delete));
            queue.AddFile(Event("dir" + sep + "m.txt", FileEvent.eventType.modify));
            queue.AddFile(Event("new" + sep + "x.txt", FileEvent.eventType.delete));
            // A folder add blanks nothing; a folder delete blanks whatever waits beneath it ...
            queue.AddFile(Event("new" + sep, FileEvent.eventType.add));
            queue.AddFile(Event("dir" + sep, FileEvent.eventType.delete));
            // ... and what comes beneath it afterwards is not queued.
            queue.AddFile(Event("dir" + sep + "c.txt", FileEvent.eventType.add));

            List<FileEvent> events = Drain(queue);
            // Trace: the second a.txt modify is dropped as a repeat; dir/b.txt and dir/m.txt are
            // blanked to null by the later dir/ delete; new/x.txt stays because a folder add
            // blanks nothing; dir/c.txt after that delete is not queued, leaving six entries.
            Assert.Equal(new[] { "a.txt", null, null, "new" + sep + "x.txt", "new" + sep, "dir" + sep }, events.Select(e => e?.fullPath));
        }

        [Fact]
        public void FileEntriesAreEqualAndHashAlikeOnTheirShaAlone()
        {
            // Only the second constructor argument, the sha, decides equality and the hash; the
            // first may differ.
            Assert.True(new FileEntry(1, "abc").Equals(new FileEntry(2, "abc")));
            Assert.False(new FileEntry(1, "abc").Equals(new FileEntry(1, "abd")));
            // Equals(null) returns false rather than throwing.
            Assert.False(new FileEntry(1, "abc").Equals(null));
            Assert.Equal(new FileEntry(1, "abc").GetHashCode(), new FileEntry(2, "abc").GetHashCode());
        }
    }
}
