namespace bmLiveSync
{
    /// <summary>
    /// Internal sending is what we attend to most of the time, so send is 
    /// the default.  Able to run in bidirectional mode.
    /// </summary>
    public class FileEvent
    {
        /// <summary>
        /// delete entries ending in a separator mean a folder to DispatchQueue.
        /// </summary>
        public enum eventType { add, delete, modify };
        public enum txType { send, receive };

        /// <summary>
        /// currentFile is the dedupe key in DispatchQueue.
        /// </summary>
        public string fullPath, currentFile;

        public txType txKind;
        public eventType eType;
        
        public FileEvent(string fullPath, string currentFile, txType txType, eventType eType)
        {
            this.fullPath = fullPath;
            this.currentFile = currentFile;
            this.txKind = txType;
            this.eType = eType;
        }

        /// <summary>
        /// This does not override object.Equals or GetHashCode, so collections use reference
        /// equality.
        /// </summary>
        public bool Equals(FileEvent other)
        {
            //Check whether the compared object is null.
            if (System.Object.ReferenceEquals(other, null)) return false;

            //Check whether the compared object references the same data.
            if (System.Object.ReferenceEquals(this, other)) return true;

            //Check whether all fields are equal.
            return fullPath.Equals(other.fullPath) &&
                currentFile.Equals(other.currentFile) &&
                txKind.Equals(other.txKind) &&
                eType.Equals(other.eType);
        }
    }
}
