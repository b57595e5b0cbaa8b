/*
 * Carries a state string together with a Target and a URL.
 */
using System;

namespace bmLiveSync.Model
{
    public class ChangeAppState
    {
        public String State { get; set; }
        public Target Target { get; set; }
        public String Url { get; set; }
    }
}
