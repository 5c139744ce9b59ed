namespace PackageServer.Models
{
    /// <summary>
    /// One version of a deployment package: the package file and the config files stored with it.
    /// </summary>
    public class Package
    {
        public string PackageId { get; set; }

        public string PackageVersion { get; set; }

        /// <summary>
        /// File name of the package file.
        /// </summary>
        public string PackageName { get; set; }

        /// <summary>
        /// Hash of Content, quoted so that it can be sent as the ETag.
        /// </summary>
        public string FileHash { get; set; }

        public byte[] Content { get; set; }

        public PackageConfig[] Configs { get; set; }
    }
}
