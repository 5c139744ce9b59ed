using System.Collections.Generic;

namespace PackageServer.Models
{
    /// <summary>
    /// Storage contract for the package server. Every package is addressed by an ID plus a version
    /// string, so an implementation can hold several versions under one ID.
    /// </summary>
    public interface IPackageRepository
    {
        /// <summary>
        /// Restore data from local storage.
        /// </summary>
        void Initialize(string basePath);

        /// <summary>
        /// Add a package in the list
        /// </summary>
        /// <param name="failReason">reason why it's failed</param>
        bool Add(Package package, out string failReason);

        /// <summary>
        /// Get all package names.
        /// </summary>
        string[] GetPackages();

        /// <summary>
        /// Get all versions of the specified package.
        /// </summary>
        string[] GetPackageVersions(string packageId);

        /// <summary>
        /// Get all versions of the specified package.
        /// </summary>
        Dictionary<string, string> GetVersionPackagesByName(string packageId);

        /// <summary>
        /// Get the specified package.
        /// </summary>
        /// <param name="packageId">Package ID</param>
        /// <param name="packageVersion">Package version</param>
        Package GetPackage(string packageId, string packageVersion);


        /// <summary>
        /// Removes the list of all package versions for a PackageID.
        /// </summary>
        /// <param name="packageId">Package ID to remove</param>
        bool Remove(string packageId);

        /// <summary>
        /// Removes the specified package.
        /// </summary>
        /// <param name="packageId">Package ID to be removed</param>
        /// <param name="packageVersion">Package version to be removed</param>
        bool Remove(string packageId, string packageVersion);

        /// <summary>
        /// Reads one named configuration file for a single package version. configId picks the file
        /// among those that GetConfigList returns for the same ID and version.
        /// </summary>
        string GetPackageConfig(string packageId, string packageVersion, string configId);

        /// <summary>
        /// Writes configContent as the named configuration file of that package version. The bool
        /// reports whether the write succeeded.
        /// </summary>
        bool SetPackageConfig(string packageId, string packageVersion, string configId, string configContent);

        string[] GetConfigList(string packageId, string packageVersion);

        /// <summary>
        /// Returns recent lines from the server log.
        /// </summary>
        string[] GetLastLog();

        ConfigSettings GetConfigSettings();

        string GetPackageManifestXml(string packageId, string packageVersion);
    }
}
