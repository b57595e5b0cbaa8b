/*
 * Carries a name, a local timestamp and a directory, all passed as strings to the constructor and
 * kept in settable properties.
 */
using System;

namespace bmLiveSync.Model
{
    internal class DirectoryCreate
    {
        public DirectoryCreate(String name, String localTimeStamp, String directory)
        {
            Name = name;
            LocalTimeStamp = localTimeStamp;
            Directory = directory;
        }

        public String Name { get; set; }
        public String LocalTimeStamp { get; set; }
        public String Directory { get; set; }
    }
}
