using System;

namespace bmLiveSync
{
    /// <summary>
    /// One command-line option: its value (the default until the command line sets it) and its
    /// display name.
    /// </summary>
    public class Option
    {
        public Option(string value, bool hasDefault, string name)
        {
            Value = value;
            HasDefault = hasDefault;
            Name = name;
        }

        public string Value { get; set; }

        /// <summary>
        /// Whether the first value is a real default rather than "not given".
        /// </summary>
        public bool HasDefault { get; set; }

        public string Name { get; set; }
    }
}
