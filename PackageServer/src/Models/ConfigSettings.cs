namespace PackageServer.Models
{
    /// <summary>
    /// The server settings that the settings endpoint reports.
    /// </summary>
    public class ConfigSettings
    {
        public string Host { get; set; }

        public string PackagePath { get; set; }

        public string Version { get; set; }
    }
}
