/*
 * Carries two strings: a search location and a sync version.
 */
namespace bmLiveSync.Model
{
    public class SyncVersionCheck
    {
        public string SearchLocation { get; set; }
        public string SyncVersion { get; set; }
    }
}
