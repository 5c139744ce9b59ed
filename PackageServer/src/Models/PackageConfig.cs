namespace PackageServer.Models
{
    /// <summary>
    /// A named configuration file of a package version.
    /// </summary>
    public class PackageConfig
    {
        public string ConfigId { get; set; }

        public string ConfigContent { get; set; }
    }
}
