/*
 * Describes one file-system entry as strings plus a Directory flag that marks folders, and is the
 * element type of a workspace's Children list.
 */
using System;

namespace bmLiveSync.Model
{
    public class FileMetadata
    {
        public String ChildrenLocation { get; set; }
        public Boolean Directory { get; set; }
        public String ExportLocation { get; set; }
        public String Id { get; set; }
        public String ImportLocation { get; set; }
        public String LocalTimeStamp { get; set; }
        public String Location { get; set; }
        public String Name { get; set; }
        public String ETag { get; set; }
    }
}
