/*
 * Stores deployment packages as a folder tree on disk and reads them back. Initialize must run
 * first, because every package path is built from the base path it sets. Add creates the version
 * folder, writes the package file and then each config through SetPackageConfig, which only writes
 * into a version folder that already exists. Readers find the package file by its file pattern and
 * configs by their extension. A missing folder gives null or false rather than an exception.
 * GetLastLog reads the file that log4net's file appender writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using log4net;
using log4net.Appender;

namespace PackageServer.Models
{
    /// <summary>
    /// Stores packages on disk: {basePath}/{packageId}/{packageVersion}/ holds the package file and
    /// one {configId}.config file for each config of that version. Every call reads the disk.
    /// </summary>
    public class PackageRepository : IPackageRepository
    {
        /// <summary>
        /// GetPackageFilePath finds the package file only by this pattern, so the uploaded name is
        /// kept, but only a matching file is found later.
        /// </summary>
        private const string PackageFilePattern = "*.raltarix";
        private const string ConfigExtension = ".config";
        /// <summary>
        /// The manifest is stored as an ordinary config under this id, so GetPackageManifestXml
        /// reads {packageId}/{packageVersion}/manifest.config.
        /// </summary>
        private const string ManifestConfigId = "manifest";
        private const int LastLogLineCount = 100;

        /// <summary>
        /// Set by Initialize and shared by all package path helpers.
        /// </summary>
        private string mBasePath;

        public void Initialize(string basePath)
        {
            mBasePath = basePath;
        }

        public bool Add(Package package, out string failReason)
        {
            // An existing version folder counts as published even if it is empty, so a version is
            // never overwritten; it has to be removed first.
            var versionPath = GetVersionPath(package.PackageId, package.PackageVersion);
            if (Directory.Exists(versionPath))
            {
                failReason = "The deployment package " + package.PackageId + "/" + package.PackageVersion + " already exists on the Package Server. Please change the version and publish again.";
                return false;
            }

            Directory.CreateDirectory(versionPath);
            // Path.GetFileName drops any directory part of the supplied name, so "x/app.raltarix"
            // is written as app.raltarix inside the version folder.
            File.WriteAllBytes(Path.Combine(versionPath, Path.GetFileName(package.PackageName)), package.Content);
            // The folder was just created, so SetPackageConfig's existence check passes and each
            // config becomes {ConfigId}.config; a repeated ConfigId overwrites the earlier one.
            foreach (var config in package.Configs)
            {
                SetPackageConfig(package.PackageId, package.PackageVersion, config.ConfigId, config.ConfigContent);
            }

            package.FileHash = GetFileHash(package.Content);
            failReason = null;
            return true;
        }

        public string[] GetPackages()
        {
            // Returns null when the base folder does not exist.
            return GetFolderNames(mBasePath);
        }

        public string[] GetPackageVersions(string packageId)
        {
            return GetFolderNames(Path.Combine(mBasePath, packageId));
        }

        public Dictionary<string, string> GetVersionPackagesByName(string packageId)
        {
            // Maps each version folder name to its package file name. The null-conditional gives
            // null when the package folder is missing. A version with no matching file maps to
            // null, because Path.GetFileName(null) returns null.
            return GetPackageVersions(packageId)?.ToDictionary(
                version => version,
                version => Path.GetFileName(GetPackageFilePath(packageId, version)));
        }

        public Package GetPackage(string packageId, string packageVersion)
        {
            var packageFilePath = GetPackageFilePath(packageId, packageVersion);
            // Null covers both a missing version folder and a folder without a matching package
            // file.
            if (packageFilePath == null)
                return null;

            // The hash is computed from the bytes just read, so the ETag always follows the file
            // as it is now. Configs stay unset here and are read separately.
            var content = File.ReadAllBytes(packageFilePath);
            return new Package
            {
                PackageId = packageId,
                PackageVersion = packageVersion,
                PackageName = Path.GetFileName(packageFilePath),
                FileHash = GetFileHash(content),
                Content = content
            };
        }

        public bool Remove(string packageId)
        {
            // Deletes the package folder with every version and config in it.
            return RemoveFolder(Path.Combine(mBasePath, packageId));
        }

        public bool Remove(string packageId, string packageVersion)
        {
            return RemoveFolder(GetVersionPath(packageId, packageVersion));
        }

        public string GetPackageConfig(string packageId, string packageVersion, string configId)
        {
            var configPath = GetConfigPath(packageId, packageVersion, configId);
            return File.Exists(configPath) ? File.ReadAllText(configPath) : null;
        }

        public bool SetPackageConfig(string packageId, string packageVersion, string configId, string configContent)
        {
            // Configs are only written for versions that exist; an existing config file is
            // replaced.
            if (!Directory.Exists(GetVersionPath(packageId, packageVersion)))
                return false;

            File.WriteAllText(GetConfigPath(packageId, packageVersion, configId), configContent);
            return true;
        }

        public string[] GetConfigList(string packageId, string packageVersion)
        {
            var versionPath = GetVersionPath(packageId, packageVersion);
            if (!Directory.Exists(versionPath))
                return null;

            // Returns ids without the extension, so app.config is listed as "app".
            return Directory.GetFiles(versionPath, "*" + ConfigExtension).Select(Path.GetFileNameWithoutExtension).ToArray();
        }

        public string[] GetLastLog()
        {
            // The file is the one that log4net's file appender writes, so setting and reader agree.
            var appender = LogManager.GetRepository(Assembly.GetEntryAssembly()).GetAppenders().OfType<FileAppender>().FirstOrDefault();
            // Gives an empty array when no file appender is configured or it has not created its
            // file yet.
            if (appender == null || !File.Exists(appender.File))
                return Array.Empty<string>();

            var lines = new List<string>();
            // FileShare.ReadWrite lets the file open while log4net still holds it open for
            // writing.
            using (var stream = new FileStream(appender.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }

            // The whole file is read, then only the last 100 lines are kept; a shorter log is
            // returned whole.
            return lines.TakeLast(LastLogLineCount).ToArray();
        }

        public ConfigSettings GetConfigSettings()
        {
            return new ConfigSettings();
        }

        public string GetPackageManifestXml(string packageId, string packageVersion)
        {
            return GetPackageConfig(packageId, packageVersion, ManifestConfigId);
        }

        private string GetVersionPath(string packageId, string packageVersion)
        {
            return Path.Combine(mBasePath, packageId, packageVersion);
        }

        private string GetConfigPath(string packageId, string packageVersion, string configId)
        {
            return Path.Combine(GetVersionPath(packageId, packageVersion), configId + ConfigExtension);
        }

        private string GetPackageFilePath(string packageId, string packageVersion)
        {
            var versionPath = GetVersionPath(packageId, packageVersion);
            if (!Directory.Exists(versionPath))
                return null;

            // FirstOrDefault gives null when nothing matches; if several files match, whichever
            // GetFiles lists first is used.
            return Directory.GetFiles(versionPath, PackageFilePattern).FirstOrDefault();
        }

        private static string[] GetFolderNames(string path)
        {
            if (!Directory.Exists(path))
                return null;

            // Only the last path segment is returned, so {base}/pkg/1.0 yields "1.0".
            return Directory.GetDirectories(path).Select(Path.GetFileName).ToArray();
        }

        private static bool RemoveFolder(string path)
        {
            if (!Directory.Exists(path))
                return false;

            // The recursive flag is needed because Directory.Delete throws on a folder that still
            // has contents.
            Directory.Delete(path, true);
            return true;
        }

        private static string GetFileHash(byte[] content)
        {
            // The upper-case hex SHA-256 (64 characters) is wrapped in double quotes, the quoted
            // form an ETag header carries.
            return "\"" + Convert.ToHexString(SHA256.HashData(content)) + "\"";
        }
    }
}
