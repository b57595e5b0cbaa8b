namespace bmLiveSync.Model
{
    /// <summary>
    /// Model for deserializing version number in json as returned by download URL.
    /// Example: 
    /// {
    ///     "version": "1.0.3"
    /// }
    /// </summary>
    public class DownloadVersionCheck
    {
        /// <summary>
        /// Lowercase so it matches the "version" key in the downloaded json.
        /// </summary>
        public string version { get; set; }
    }
}
