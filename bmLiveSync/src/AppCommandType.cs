namespace bmLiveSync
{
    /// <summary>
    /// The app command an AppCommands instance runs.
    /// </summary>
    public enum AppCommandType { start, stop, status };
}
