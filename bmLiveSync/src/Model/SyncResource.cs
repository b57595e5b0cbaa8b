/*
 * Describes a remote file listing: each FileList entry gives one file's location, length,
 * modification time and SHA, and RemoteFileList adds a search location and a timestamp.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace bmLiveSync.Model
{
    public class FileList
    {
        public string LastModified { get; set; }

        public string Length { get; set; }

        public string Location { get; set; }

        public string SHA { get; set; }
    }

    public class RemoteFileList
    {
        public IList<FileList> FileList { get; set; }

        public string SearchLocation { get; set; }
        public string Timestamp { get; set; }
    }
}
