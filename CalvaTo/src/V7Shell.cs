namespace CalvaTo
{
    /// <summary>Host constants.</summary>
    internal static class V7Shell
    {
        internal const string HostName = "calvato.v7";
        internal const string AppVersion = "8.6.2";
        /// <summary>
        /// Read from the executable's folder on each access, not the working directory.
        /// </summary>
        internal static string PageFolder => System.IO.Path.Combine(System.AppContext.BaseDirectory, "V7");

        /// <summary>Creates the bridge for the main form.</summary>
        public static V7Bridge Attach(MainForm form, string userDataFolder = null) => new V7Bridge(form, userDataFolder);
    }
}
