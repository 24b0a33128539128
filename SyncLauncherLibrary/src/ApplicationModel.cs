namespace SyncLauncherLibrary
{
    public static class ApplicationModel
    {
        /// <summary>
        /// The title of the launcher program's window on the server PC.
        /// </summary>
        public const string ApplicationName = "PELRAVEL Sync Server Launcher";
    }
}
