using System;

namespace bmLiveSync
{
    /// <summary>
    /// Tracking files inside Sync Target directories to determine whether there
    /// are differences between the file on disk and what as yet been sent.
    /// </summary>
    [Serializable()]
    class FileEntry : IEquatable<FileEntry>
    {
        /// <summary>
        /// Stored but ignored by Equals and the hash code.
        /// </summary>
        public Int64 dateTime { get; set; }
        public String sha { get; set; }

        public FileEntry(Int64 dateTime, String sha)
        {
            this.dateTime = dateTime;
            this.sha = sha;
        }

        /// <summary>
        /// Equality rests on the SHA alone; this throws if sha is null.
        /// </summary>
        public bool Equals(FileEntry other)
        {
            //Check whether the compared object is null.
            if (Object.ReferenceEquals(other, null)) return false;

            //Check whether the compared object references the same data.
            if (Object.ReferenceEquals(this, other)) return true;

            //Check whether the SHAs are equal.
            return sha.Equals(other.sha);
        }
        
        public override int GetHashCode()
        {
            return sha.GetHashCode();
        }
    }
}
